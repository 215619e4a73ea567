#!/usr/bin/env bash
# Does the host's part for the example: builds the upgrader and the engine stand-in, writes the
# response file with this machine's paths, runs the upgrader into example/out/ and shows what changed.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build src -nologo -v q
dotnet build stubs -nologo -v q
runtime=$(dotnet --list-runtimes | awk '/^Microsoft.NETCore.App 10\./ { dir = substr($3, 2, length($3) - 2) "/" $2 } END { print dir }')

mkdir -p example/out
{
    echo "-r:$runtime/System.Runtime.dll"
    echo "-r:$runtime/System.Private.CoreLib.dll"
    echo "-r:stubs/bin/Debug/net10.0/GameEngine.dll"
    echo "-out:example/out/Example.dll"
    ls example/*.cs
} > example/out/example.rsp

dotnet src/bin/Debug/net10.0/CSharpUpdater.dll example/out/example.rsp example/config.json example/out
for script in example/*.cs; do
    diff -u "$script" "example/out/$script" || true
done
