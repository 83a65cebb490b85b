#!/bin/bash
# STAND-IN run of the Logistican (006) on the MariaDB stand-in for SQL Server: starts MariaDB
# (stubs/mariadb.sh), loads the Unicorn schema, the product's triggers and views in the Wawi
# eazybusiness and a shipment there (a tVersand row, which the trigger notes in draderel_tChangeCache),
# writes the registry values and one shop with allowed carriers (stubs/logistican/setup.cs), builds
# Logistican.exe and runs it in the foreground for LOGISTICAN_TIMEOUT seconds (default 20). The tree
# holds no carrier connector, so the label of the shipment gets the base connector's "not supported"
# error; the script shows the shop's label rows at the end.
# LOGISTICAN_BUILD: a folder with a built Logistican.exe to use instead of building it here.
set -e
cd "$(dirname "$0")/../.."
BUILD="${LOGISTICAN_BUILD:-/tmp/draderel-logistican/build}"
SQL=004_DraderelCommon/src/Properties/Sql

bash stubs/mariadb.sh
[ -n "$LOGISTICAN_BUILD" ] || dotnet build 006_DraderelLogistican/Logistican.csproj -o "$BUILD" -v q -nologo
# The stand-in's database provider, as the CoreService's run names it.
cp 003_DraderelCoreService/App.config "$BUILD/Logistican.exe.config"

# The product's Unicorn schema; in the Wawi its triggers and views, then the shipment.
mariadb -uroot -e 'DROP DATABASE IF EXISTS "unicorn"; CREATE DATABASE "unicorn"'
mariadb -uroot unicorn < stubs/sqlserver.sql
mariadb -uroot unicorn < $SQL/draderel.sql
mariadb -uroot eazybusiness < $SQL/wawiClear.sql
mariadb -uroot eazybusiness -e 'DROP TABLE IF EXISTS "draderel_tChangeCache", "draderel_tExistingArtikel", "draderel_tWawiVersionHistory"; DELETE FROM "tVersand" WHERE "kVersand" = 70'
mariadb -uroot eazybusiness < $SQL/draderelTrigger.sql
mariadb -uroot eazybusiness < $SQL/draderelView.sql
mariadb -uroot eazybusiness -e 'INSERT INTO "tVersand" ("kVersand", "dErstellt") VALUES (70, NOW())'

# Registry "Instanz 1" and the shop, written by the setup program beside the build.
SETUP=/tmp/draderel-logistican/setup
rm -rf "$SETUP" && mkdir -p "$SETUP" && cp "$BUILD"/*.dll "$SETUP/"
cp "$BUILD/Logistican.exe.config" "$SETUP/setup.exe.config"
mcs -nologo -out:"$SETUP/setup.exe" -main:Draderel.Stubs.LogisticanSetup -r:"$SETUP/Draderel.dll" -r:System.Configuration stubs/updater/setup.cs stubs/logistican/setup.cs
(cd "$SETUP" && mono setup.exe)

export MONO_IOMAP=all
(cd "$BUILD" && timeout "${LOGISTICAN_TIMEOUT:-20}" mono --debug Logistican.exe) || true
mariadb -uroot unicorn -e 'SELECT * FROM "tLabel"'
