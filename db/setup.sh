#!/usr/bin/env bash
# As root: installs PostgreSQL where missing, runs cluster 15/main on 127.0.0.1:5432, sets the postgres password from
# src/appsettings.json, creates database subdomainplatform and loads db/schema.sql. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15 || DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
VER=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | awk '{print $1"/"$2}' | grep -qx "$VER/main" || pg_createcluster "$VER" main
printf "listen_addresses = '127.0.0.1'\nport = 5432\n" > "/etc/postgresql/$VER/main/conf.d/subdomainplatform.conf"
pg_lsclusters -h | awk -v v="$VER" '$1==v && $2=="main" {print $4}' | grep -q online || pg_ctlcluster "$VER" main start
PW=$(python3 -c "import json,re;c=json.load(open('../src/appsettings.json'))['ConnectionStrings']['DefaultConnection'];print(re.search(r'Password=([^;]*)',c).group(1))")
psql_pg() { runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"; }
for i in $(seq 30); do runuser -u postgres -- pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
echo "ALTER USER postgres PASSWORD :'pw';" | psql_pg -v pw="$PW"
[ "$(psql_pg -tAc "SELECT 1 FROM pg_database WHERE datname = 'subdomainplatform'")" = 1 ] || psql_pg -c "CREATE DATABASE subdomainplatform"
psql_pg -d subdomainplatform < schema.sql
echo "db/setup.sh: PostgreSQL $VER on 127.0.0.1:5432, database subdomainplatform ready"
