#!/usr/bin/env bash
# Publishes the stand-in launcher (stubs/MelbeDor.Client) and starts the stand-in update server
# (stubs/UpdateServer) serving it on the address in the setup program's Settings.json.
set -e
cd "$(dirname "$0")/.."
dotnet publish stubs/MelbeDor.Client -c Release -o stubs/out/launcher
exec dotnet run --project stubs/UpdateServer -- "$PWD/stubs/out/launcher" "$PWD/MelbeDor.Bootstrapper/Settings.json"
