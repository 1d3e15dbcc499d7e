#!/usr/bin/env bash
# Builds every part into out/, then runs the tests; fails when either fails.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf out
dotnet build 002_PrilatixCore -c Release -o out/core
dotnet test tests -c Release
