#!/usr/bin/env bash
# Builds the site and the tests, starts the site on a fresh database loaded with
# tests/data/seed.sql, runs the tests and stops the site.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start.sh --fresh
trap 'bash scripts/stop.sh' EXIT
dotnet test tests/ORMWeb.Tests.csproj -nologo | tee .run/test.log
grep -E "Failed: +[0-9]+, Passed: +[0-9]+" .run/test.log | tail -1 \
    | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
