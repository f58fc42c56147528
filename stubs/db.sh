#!/usr/bin/env bash
# Starts the local PostgreSQL and creates the stand-in OIK database (role oik, database oik) from
# oik.sql. Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
# A server ended just before (as when a session stops) can hold its lock file a little longer: wait for it.
started() { pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null; }
for _ in $(seq 30); do started && break; sleep 1; done
started
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
[ "$(as_postgres "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'oik'\"")" = 1 ] ||
  as_postgres "-c \"CREATE ROLE oik LOGIN PASSWORD 'oik'\""
[ "$(as_postgres "-c \"SELECT 1 FROM pg_database WHERE datname = 'oik'\"")" = 1 ] ||
  as_postgres "-c \"CREATE DATABASE oik OWNER oik\""
PGPASSWORD=oik psql -v ON_ERROR_STOP=1 -q -h localhost -U oik -d oik -f "$here/oik.sql"
