#!/usr/bin/env bash
# Builds, starts the car and camera stand-ins in the background, then Interfaz_v1 from its output
# folder; ends the stand-ins when the program exits. BATTERY sets the car's battery reading (0..1023).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here" -v q -nologo >/dev/null
bin="$here/002_VideoRouter/bin/Debug/net48"
setup="$bin/Setup/Setup_information.txt"
user=$(sed -n 's/^Admin_User: //p' "$setup")
password=$(sed -n 's/^Password: //p' "$setup")

mono "$here/stubs/WiflyCar/bin/Debug/net48/WiflyCar.exe" "${BATTERY:-950}" &
car=$!
mono "$here/stubs/NorvenixCamera/bin/Debug/net48/NorvenixCamera.exe" "$user" "$password" \
    "$here/stubs/frame1.jpg" "$here/stubs/frame2.jpg" &
camera=$!
trap 'kill $car $camera 2>/dev/null' EXIT

cd "$bin"
MONO_IOMAP=all mono Interfaz_v1.exe
