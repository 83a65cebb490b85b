#!/bin/bash
# STAND-IN run of the CoreService (003) on the MariaDB stand-in for SQL Server: starts MariaDB
# (stubs/mariadb.sh), loads the Unicorn schema, writes what the logins read (the Mono registry
# values of "Instanz 1" and one shop, via stubs/updater/setup.cs), builds CoreService.exe and runs
# the service in the foreground under mono-service with MONO_IOMAP=all. With the stand-in's
# licence data the licence check refuses; the log shows each step up to there.
# CORESERVICE_TIMEOUT: seconds to let the service run (default 90). CORESERVICE_BUILD: a folder
# with a built CoreService.exe to use instead of building it here.
set -e
cd "$(dirname "$0")/../.."
ROOT=$(pwd)
BUILD="${CORESERVICE_BUILD:-/tmp/draderel-coreservice/build}"

bash stubs/mariadb.sh
[ -n "$CORESERVICE_BUILD" ] || dotnet build 003_DraderelCoreService/CoreService.csproj -o "$BUILD" -v q -nologo

# The product's Unicorn schema and a Wawi version for the stand-in shop (as stubs/updater/run.sh).
mariadb -uroot -e 'DROP DATABASE IF EXISTS "unicorn"; CREATE DATABASE "unicorn"'
mariadb -uroot unicorn < stubs/sqlserver.sql
mariadb -uroot unicorn < 004_DraderelCommon/src/Properties/Sql/draderel.sql
mariadb -uroot unicorn < 004_DraderelCommon/src/Properties/Sql/unicornProcedure.sql
# The LICENCE database holds the schema and no licence.
mariadb -uroot -e 'DROP DATABASE IF EXISTS "licence"; CREATE DATABASE "licence"'
mariadb -uroot licence < stubs/sqlserver.sql
mariadb -uroot licence < 004_DraderelCommon/src/Properties/Sql/licence.sql
mariadb -uroot eazybusiness -e "INSERT INTO tversion (cVersion) SELECT '1.0.12.0' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM tversion)"

# Registry "Instanz 1" and one shop, written by the Updater's setup program beside the build.
SETUP=/tmp/draderel-coreservice/setup
rm -rf "$SETUP" && mkdir -p "$SETUP" && cp "$BUILD"/*.dll "$SETUP/"
cp "$BUILD/CoreService.exe.config" "$SETUP/setup.exe.config"
mcs -nologo -out:"$SETUP/setup.exe" -r:"$SETUP/Draderel.dll" -r:System.Configuration stubs/updater/setup.cs
(cd "$SETUP" && mono setup.exe)

# The vendor's server is a host: a stand-in on this machine, named as the HTTP proxy.
VENDOR_PORT="${VENDOR_PORT:-18080}"
python3 stubs/coreservice/vendorserver.py "$VENDOR_PORT" &
VENDOR_PID=$!
trap 'kill $VENDOR_PID 2>/dev/null' EXIT
export http_proxy="http://127.0.0.1:$VENDOR_PORT" HTTP_PROXY="http://127.0.0.1:$VENDOR_PORT"

export MONO_IOMAP=all
cd "$BUILD"
rm -f /tmp/draderel-coreservice/coreservice.lock
# mono-service runs the ServiceBase that CoreService.Main passes to ServiceBase.Run; -d: working dir.
timeout "${CORESERVICE_TIMEOUT:-90}" mono-service --debug -d:"$BUILD" -l:/tmp/draderel-coreservice/coreservice.lock CoreService.exe
