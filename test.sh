#!/bin/sh
# Builds everything and runs all tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build JoFotara.slnx
mono tests/bin/Debug/xunit.console.exe tests/bin/Debug/Tests.dll -noappdomain
