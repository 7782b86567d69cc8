#!/bin/bash
# Starts the stand-in service, runs the example against it and stops the stand-in.
set -e
cd "$(dirname "$0")/.."
bash stubs/CloudService/make-cert.sh 8443
dotnet build example -v q -nologo
mono stubs/CloudService/bin/Debug/net48/CloudService.exe 8443 &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/localhost/8443) 2>/dev/null; do sleep 0.5; done
mono example/bin/Debug/net48/Example.exe
