#!/usr/bin/env bash
# Builds the stand-ins in this folder into build/, which git ignores.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
CC=x86_64-w64-mingw32-gcc
$CC -O2 -s -shared -static-libgcc -o build/garlanix_installer_shared_optionsplus.dll installer_shared.c
$CC -O2 -s -mwindows -o build/vc_redist.x64.exe exit_zero.c
cp build/vc_redist.x64.exe build/garlanix_crashpad_handler.exe
