#!/usr/bin/env bash
# Builds the stand-ins into each program's output folder: libkernel32.so beside the exe,
# pmtg.dll and companytec.dll in its Dll folder. Run after dotnet build.
set -eu
cd "$(dirname "$0")/.."
for out in FenneTia/bin/Debug/net48 SYTAREXLib/example/bin/Debug/net48 tests/bin/Debug/net48; do
	[ -d "$out" ] || continue
	mkdir -p "$out/Dll"
	gcc -shared -fPIC -O2 -Wall -o "$out/libkernel32.so" stubs/kernel32.c -ldl
	gcc -shared -fPIC -O2 -Wall -o "$out/Dll/pmtg.dll" stubs/pmtg.c -lpthread
	gcc -shared -fPIC -O2 -Wall -o "$out/Dll/companytec.dll" stubs/companytec.c
done
