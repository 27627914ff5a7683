#!/usr/bin/env bash
# Builds the stand-ins into stubs/out: libkernel32.so, and the stand-in install
# dotnet/host/fxr/<version>/hostfxr.dll, which hands on to the newest libhostfxr.so of the
# .NET install that holds the dotnet on PATH.
set -euo pipefail
cd "$(dirname "$0")"
root=$(dirname "$(readlink -f "$(command -v dotnet)")")
fxr=$(ls -d "$root"/host/fxr/*/ | sort -V | tail -n 1)
out=out/dotnet/host/fxr/$(basename "$fxr")
mkdir -p "$out"
gcc -shared -fPIC -o out/libkernel32.so kernel32.c -ldl
gcc -shared -fPIC -o "$out/hostfxr.dll" hostfxr.c -ldl \
    -DREAL_HOSTFXR="\"${fxr}libhostfxr.so\"" -DDOTNET_ROOT="\"$root\""
