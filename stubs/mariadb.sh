#!/usr/bin/env bash
# Stand-in for SQL Server: starts Debian's MariaDB on 127.0.0.1 for runs, tests and CI, with
# lower_case_table_names=1 and sql_mode=ANSI_QUOTES, drops the anonymous users, sets the login
# sa (password $MARIADB_SA_PASSWORD) and loads stubs/sqlserver.sql (what the SQL of the code needs
# of SQL Server) into each database the logins use. Safe to run twice; needs root, no systemd.
set -eu
cd "$(dirname "$0")"
SA_PASSWORD="${MARIADB_SA_PASSWORD:-Draderel-Stub-1}"
DATABASES="${MARIADB_DATABASES:-master unicorn licence eazybusiness dbtest}"
export DEBIAN_FRONTEND=noninteractive

if ! command -v mariadbd >/dev/null; then
  apt-get update -qq && apt-get install -y -qq mariadb-server >/dev/null
fi

cat > /etc/mysql/mariadb.conf.d/99-sqlserver-stub.cnf <<'CNF'
[mysqld]
bind-address = 127.0.0.1
port = 3306
lower_case_table_names = 1
sql_mode = ANSI_QUOTES
CNF

# A server started by the package's own scripts runs without the settings above: stop it.
if mariadb-admin ping --silent >/dev/null 2>&1 \
  && [ "$(mariadb -uroot -N -e 'SELECT CONCAT(@@lower_case_table_names, @@sql_mode)')" != "1ANSI_QUOTES" ]; then
  mariadb-admin -uroot shutdown
  while mariadb-admin ping --silent >/dev/null 2>&1; do sleep 1; done
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
  nohup mariadbd --user=mysql >/var/log/mariadb-stub.log 2>&1 &
  for i in $(seq 1 60); do
    mariadb-admin ping --silent >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin ping --silent >/dev/null
fi

{
  echo "DELETE FROM mysql.global_priv WHERE User = '';"
  for host in localhost 127.0.0.1 '%'; do
    echo "CREATE USER IF NOT EXISTS 'sa'@'$host' IDENTIFIED BY '$SA_PASSWORD';"
    echo "ALTER USER 'sa'@'$host' IDENTIFIED BY '$SA_PASSWORD';"
    echo "GRANT ALL PRIVILEGES ON *.* TO 'sa'@'$host' WITH GRANT OPTION;"
  done
  echo "FLUSH PRIVILEGES;"
  for db in $DATABASES; do
    echo "CREATE DATABASE IF NOT EXISTS \"$db\";"
  done
} | mariadb -uroot

for db in $DATABASES; do
  mariadb -uroot "$db" < sqlserver.sql
done
mariadb -uroot eazybusiness < jtlwawi.sql
echo "MariaDB (SQL Server stand-in) runs on 127.0.0.1:3306, login sa"
