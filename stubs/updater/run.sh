#!/bin/bash
# STAND-IN run of the Updater (005) against the update feed in stubs/updatefeed, on the MariaDB
# stand-in for SQL Server: builds Updater.exe, "installs" it in $UPDATER_INSTALL (default
# /tmp/draderel-updater/install), names the feed for the update servers' addresses in the
# installed Updater.exe.config (appSettings "updateSystem:<updateUrl>"), points the logins at the
# stand-in (stubs/updater/setup.cs) and starts the Updater in the foreground. The Updater kills
# processes by name before it applies an update, so it runs in a PID namespace of its own (root).
set -e
# UPDATER_BUILD: a folder with a built Updater.exe to use instead of building it here.
cd "$(dirname "$0")/../.."
ROOT=$(pwd)
INSTALL="${UPDATER_INSTALL:-/tmp/draderel-updater/install}"

bash stubs/mariadb.sh
BUILD="${UPDATER_BUILD:-/tmp/draderel-updater/build}"
[ -n "$UPDATER_BUILD" ] || dotnet build 005_DraderelUpdater/Updater.csproj -o "$BUILD" -v q -nologo
rm -rf "$INSTALL" "$(dirname "$INSTALL")/tmp"
mkdir -p "$INSTALL" "$(dirname "$INSTALL")/tmp"
cp -r "$BUILD/." "$INSTALL/"

FEED="file://$ROOT/stubs/updatefeed/"
python3 - "$INSTALL/Updater.exe.config" "$FEED" <<'PY'
import sys, os
path, feed = sys.argv[1], sys.argv[2]
text = open(path).read() if os.path.exists(path) else '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n'
servers = "".join('    <add key="updateSystem:http://update%d.example/" value="%s" />\n' % (n, feed) for n in (1, 2, 3))
add = ('  <appSettings>\n    <add key="DbProvider" value="MySql.Data.MySqlClient" />\n' + servers + '  </appSettings>\n'
       '  <system.data>\n    <DbProviderFactories>\n      <remove invariant="MySql.Data.MySqlClient" />\n'
       '      <add name="MySQL Data Provider" invariant="MySql.Data.MySqlClient" description=".Net Framework Data Provider for MySQL" '
       'type="MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data" />\n    </DbProviderFactories>\n  </system.data>\n')
i = text.index('<configuration>') + len('<configuration>')
open(path, 'w').write(text[:i] + '\n' + add + text[i:])
PY

# The product's Unicorn schema (as CoreService loads it), a Wawi version for the stand-in shop.
mariadb -uroot -e 'DROP DATABASE IF EXISTS "unicorn"; CREATE DATABASE "unicorn"'
mariadb -uroot unicorn < stubs/sqlserver.sql
mariadb -uroot unicorn < 004_DraderelCommon/src/Properties/Sql/draderel.sql
mariadb -uroot eazybusiness -e "INSERT INTO tversion (cVersion) SELECT '1.0.12.0' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tversion)"
SETUP=/tmp/draderel-updater/setup
rm -rf "$SETUP" && mkdir -p "$SETUP" && cp "$INSTALL"/*.dll "$SETUP/"
cp "$INSTALL/Updater.exe.config" "$SETUP/setup.exe.config"
mcs -nologo -out:"$SETUP/setup.exe" -r:"$SETUP/Draderel.dll" -r:System.Configuration stubs/updater/setup.cs
(cd "$SETUP" && mono setup.exe)

# Started from the install, the Updater copies itself to TMPDIR/Draderel and runs that copy.
export TMPDIR="$(dirname "$INSTALL")/tmp"
# The namespace ends when its first process does, so that one waits until no mono is left in it.
exec unshare --pid --fork --mount-proc bash -c 'mono "$1"; while pgrep -f "[D]raderel/.*/Updater.exe" >/dev/null; do sleep 1; done' run "$INSTALL/Updater.exe"
