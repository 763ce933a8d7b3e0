#!/usr/bin/env bash
# Builds the solution and runs every test against the local PostgreSQL.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/postgres.sh
bash scripts/stubs.sh
dotnet test DorlaLio.sln
