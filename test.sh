#!/usr/bin/env bash
# Installs what is missing, builds, starts FipService (start.sh) and runs the tests against it.
set -e
cd "$(dirname "$0")"
./start.sh
dotnet test tests
