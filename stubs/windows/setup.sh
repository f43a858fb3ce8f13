#!/bin/bash
# Stand-in for the Windows machine that alertdialog and CustomAction read. Builds the native
# user32/crypt32 stand-ins; puts rundll32 in the System folder and alertdialog.exe in the install
# folder (under Mono both special folders are "", so with MONO_IOMAP=all the code's paths start at /);
# writes HKLM\SYSTEM\ControlSet001\Control\Session Manager\Environment TEMP into Mono's registry.
# Usage (as root): bash stubs/windows/setup.sh [alertdialog.exe]
set -e
here=$(cd "$(dirname "$0")" && pwd)
make -s -C "$here"
install -m 755 "$here/rundll32.exe" /rundll32.exe
dir="/Norroro Corporation/Norroro MS Outlook Extension"
mkdir -p "$dir"
cp "${1:-$here/../../alertdialog/bin/Debug/alertdialog.exe}" "$dir/"
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/controlset001/control/session manager/environment"
mkdir -p "$key"
printf '<values>\n<value name="TEMP" type="string">%s</value>\n</values>\n' "${TMPDIR:-/tmp}" > "$key/values.xml"
