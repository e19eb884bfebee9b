#!/bin/bash
# Starts what the program needs beside it: PostgreSQL (Debian's cluster) with the database
# "security" and the schema of src/Security.sql, and the SQL Server stand-in of stubs/SqlServer
# on 127.0.0.1:${SQLSERVER_PORT:-14330}, which hands each call on to it. Installs Mono and
# PostgreSQL from Debian's packages where they are missing.
set -e
cd "$(dirname "$0")/.."
PORT=${SQLSERVER_PORT:-14330}
mkdir -p out
if ! command -v mono >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete postgresql
fi
CLUSTER=$(pg_lsclusters -h | head -1 | cut -d' ' -f1)
pg_ctlcluster "$CLUSTER" main start &>/dev/null || pg_ctlcluster "$CLUSTER" main status >/dev/null
su postgres -c "psql -q -c \"CREATE ROLE security LOGIN PASSWORD 'security'\"" 2>/dev/null || true
su postgres -c "createdb -O security security" 2>/dev/null || true
PGPASSWORD=security PGOPTIONS="-c client_min_messages=warning" psql -q -h 127.0.0.1 -U security -d security -v ON_ERROR_STOP=1 -f src/Security.sql
dotnet build stubs/SqlServer -c Release -o out/sqlserver >out/sqlserver-build.log || { cat out/sqlserver-build.log; exit 1; }
if ! (echo >/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  nohup dotnet out/sqlserver/SqlServer.dll "$PORT" "Host=127.0.0.1;Username=security;Password=security;Database=security" >out/sqlserver.log 2>&1 &
  for i in $(seq 100); do (echo >/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
fi
(echo >/dev/tcp/127.0.0.1/$PORT) 2>/dev/null
