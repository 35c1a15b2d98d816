#!/usr/bin/env bash
# The one command: builds everything and runs all tests on a clean checkout, starting what the
# tests need (the private MariaDB, the stand-ins of stubs/ and the programs the tests call).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export MONO_IOMAP=all
pids=()
cleanup() { for p in "${pids[@]:-}"; do [ -n "$p" ] && kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT
mkdir -p .run
tools/db.sh
dotnet build Security.sln -nologo -v:q
# Services the tests call: one line (or block) per part, each appends its pid to pids.

dotnet test Security.sln --no-build -nologo
