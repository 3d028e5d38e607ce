#!/usr/bin/env bash
# Installs and starts what the tests need (mdbtools, MariaDB, the SQL Server stand-in), then builds the
# solution and runs its tests.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mdb-json >/dev/null || ! command -v mysqld_safe >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mdbtools mariadb-server >/dev/null
fi

# MariaDB is not started by installing it; root logs in over TCP with an empty password.
if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  mysqld_safe >/dev/null 2>&1 &
  for _ in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -u root -e "ALTER USER root@localhost IDENTIFIED VIA mysql_native_password USING PASSWORD('');
  CREATE DATABASE IF NOT EXISTS urs CHARACTER SET utf8mb4;"

dotnet build BackEnd.slnx

# The SQL Server stand-in, on SQL Server's own port, as test.runsettings says, with a fresh data folder.
data=$(mktemp -d)
dotnet stubs/MssqlServer/bin/Debug/net10.0/MssqlServer.dll 127.0.0.1 1433 "$data" &
stand_in=$!
trap 'kill $stand_in; rm -rf "$data"' EXIT
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 1; done

dotnet test BackEnd.slnx --no-build
