#!/usr/bin/env bash
# Runs one stock sync here: MariaDB set up, the SQL Server stand-in started on its seed,
# the program run, the stand-in stopped. The log is written to ./log/.
set -e
cd "$(dirname "$0")"
./setup-db.sh
dotnet build stubs/SqlServer -nologo -v q
dotnet build src -nologo -v q
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 stubs/SqlServer/seed.sql &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
dotnet src/bin/Debug/net10.0/Interface_Actualiza_Inventario.dll
echo "Log: $PWD/log/"
