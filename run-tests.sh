#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono (Windows Forms parts need an X display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TeltaTia.slnx -nologo -v q
export MONO_IOMAP=all
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
run=(mono "$runner" tests/TeltaTia.Tests/bin/Debug/net48/TeltaTia.Tests.dll -parallel none -noshadow "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
