#!/usr/bin/env bash
# Builds if needed and starts the notebook with stubs/ as the working directory (needs an X display).
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q YanlisDefteri.csproj >/dev/null
cd stubs
exec mono ../bin/YanlisDefteri.exe "$@"
