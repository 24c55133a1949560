#!/usr/bin/env bash
# Brings up the database the program's connection string names (NpgsqlBaseRepository):
# PostgreSQL 15 with PostGIS on localhost:5432, role and database lorveno, schema and seed.
# Idempotent: the database is dropped and made anew on each run.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if [ ! -f /usr/share/postgresql/15/extension/postgis.control ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15 postgresql-15-postgis-3 >/dev/null
fi

pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main
pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h localhost -p 5432; do sleep 1; done

export PGOPTIONS='-c client_min_messages=warning'
su postgres -c "psql -v ON_ERROR_STOP=1 -q -d postgres" <<'SQL'
DROP DATABASE IF EXISTS lorveno WITH (FORCE);
DO $$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'lorveno') THEN CREATE ROLE lorveno LOGIN; END IF; END$$;
ALTER ROLE lorveno PASSWORD '<DB_PASSWORD>';
CREATE DATABASE lorveno OWNER lorveno;
\c lorveno
CREATE EXTENSION IF NOT EXISTS postgis;
SQL

for file in schema.sql seed.sql; do
    PGPASSWORD='<DB_PASSWORD>' psql -v ON_ERROR_STOP=1 -q -o /dev/null -h localhost -U lorveno -d lorveno -f "$here/$file"
done
