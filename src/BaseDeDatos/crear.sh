#!/usr/bin/env bash
# Creates the chkprecios role and database if missing and loads the schema; PostgreSQL must be running.
set -e
cd "$(dirname "$0")"
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='chkprecios'\"" | grep -q 1 ||
    su postgres -c "psql -c \"CREATE ROLE chkprecios LOGIN PASSWORD 'chkprecios'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='chkprecios'\"" | grep -q 1 ||
    su postgres -c "createdb -O chkprecios chkprecios"
PGPASSWORD=chkprecios psql -h localhost -U chkprecios -d chkprecios -v ON_ERROR_STOP=1 -f Esquema.sql
