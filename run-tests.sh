#!/usr/bin/env bash
# Builds everything and runs the tests: starts MariaDB and loads db/salesdb.sql, builds the
# stand-ins in stubs/, then runs the xunit tests under Mono.
set -eu
cd "$(dirname "$0")"
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < db/salesdb.sql
dotnet build FenneTia.slnx
bash stubs/build.sh
cd tests/bin/Debug/net48
mkdir -p eventlog
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$PWD/eventlog" mono Tests.exe
