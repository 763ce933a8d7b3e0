#!/usr/bin/env bash
# Installs Debian's PostgreSQL when missing, starts it, and makes the role and
# database that appsettings.json points at (dorlalio/dorlalio on 127.0.0.1:5432).
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main
fi
read -r version name port status _ <<<"$(pg_lsclusters -h | head -1)"
[ "$status" = online ] || pg_ctlcluster "$version" "$name" start
psql_admin() { su postgres -c "psql -p $port -tAc \"$1\""; }
psql_admin "SELECT 1 FROM pg_roles WHERE rolname='dorlalio'" | grep -q 1 \
  || psql_admin "CREATE ROLE dorlalio LOGIN CREATEDB PASSWORD 'dorlalio'"
psql_admin "SELECT 1 FROM pg_database WHERE datname='dorlalio'" | grep -q 1 \
  || psql_admin "CREATE DATABASE dorlalio OWNER dorlalio"
# The tests drop their databases WITH (FORCE), which must also end an autovacuum worker there.
psql_admin "GRANT pg_signal_backend TO dorlalio" >/dev/null 2>&1
