#!/usr/bin/env bash
# Builds everything and runs the tests against a throw-away settings folder.
set -euo pipefail
cd "$(dirname "$0")"

export XDG_CONFIG_HOME="$(mktemp -d)"
export XDG_DATA_HOME="$XDG_CONFIG_HOME/data"
trap 'rm -rf "$XDG_CONFIG_HOME"' EXIT

dotnet build DaldeNor.slnx -nologo -v q
dotnet test DaldeNor.slnx --no-build -nologo -v q
