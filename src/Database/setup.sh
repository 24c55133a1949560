#!/usr/bin/env bash
# Brings up the database the program's connection string names (NpgsqlBaseRepository):
# PostgreSQL 15 with PostGIS on localhost:5432, role and database lorveno, schema and seed.
# Idempotent: the database is dropped and made anew on each run.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if [ ! -d /usr/share/postgresql/15/extension ] || ! ls /usr/share/postgresql/15/extension/postgis.control >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15 postgresql-15-postgis-3 >/dev/null
fi

pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main
pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h localhost -p 5432; do sleep 1; done

psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql_admin "-d postgres -c \"DROP DATABASE IF EXISTS lorveno WITH (FORCE)\""
psql_admin "-d postgres -c \"DROP ROLE IF EXISTS lorveno\""
psql_admin "-d postgres -c \"CREATE ROLE lorveno LOGIN PASSWORD '<DB_PASSWORD>'\""
psql_admin "-d postgres -c \"CREATE DATABASE lorveno OWNER lorveno\""
psql_admin "-d lorveno -c \"CREATE EXTENSION IF NOT EXISTS postgis\""

export PGPASSWORD='<DB_PASSWORD>'
psql -v ON_ERROR_STOP=1 -q -h localhost -U lorveno -d lorveno -f "$here/schema.sql"
[ -f "$here/schema.b.sql" ] && psql -v ON_ERROR_STOP=1 -q -h localhost -U lorveno -d lorveno -f "$here/schema.b.sql"
psql -v ON_ERROR_STOP=1 -q -h localhost -U lorveno -d lorveno -f "$here/seed.sql"
