#!/usr/bin/env bash
# Builds and tests the library against a PostgreSQL server on localhost:5432 (user and password postgres).
set -euo pipefail
cd "$(dirname "$0")"

if [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
  apt-get update
  apt-get install -y postgresql
fi
if ! pg_isready -q -h localhost -p 5432; then
  version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
  pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
  pg_ctlcluster "$version" main start
fi
su postgres -c "psql -q -c \"alter user postgres password 'postgres'\""

dotnet test tests/Shared.Storage.Tests
