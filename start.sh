#!/bin/bash
# Starts the program against the stand-in instrument: ./start.sh [KIND] [bootloader]
# KIND: photoflex (default), photoflex-turb, turb430ir, photolab, turb750, photoflex-old
set -e
cd "$(dirname "$0")"
dotnet build UpdateII.slnx -v q -nologo >/dev/null
PORT=${PORT:-4001}
mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe "$PORT" "${1:-photoflex}" $2 &
STANDIN=$!
trap 'kill $STANDIN' EXIT
APP=Update_II/bin/Debug/net48
cp stubs/package/* "$APP/"
export COM1=127.0.0.1:$PORT MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  xvfb-run -a mono "$APP/Update_II.exe"
else
  mono "$APP/Update_II.exe"
fi
