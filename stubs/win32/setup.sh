#!/bin/sh
# Installs the Win32 stand-in machine-wide under Mono, as Windows has its DLLs in the system, so that
# FennoVel.exe finds it wherever it is copied: builds libwin32stub.so into /usr/local/lib and maps
# kernel32.dll, user32.dll and advapi32.dll to it in Mono's machine configuration. Run it as root;
# running it again changes nothing.
set -e
lib=/usr/local/lib/libwin32stub.so
config=/etc/mono/config
gcc -shared -fPIC -O2 -Wall -o "$lib" "$(dirname "$0")/win32.c"
for dll in kernel32.dll user32.dll advapi32.dll; do
    grep -q "<dllmap dll=\"$dll\" target=\"$lib\"" "$config" ||
        sed -i "s#</configuration>#\t<dllmap dll=\"$dll\" target=\"$lib\" os=\"!windows\"/>\n</configuration>#" "$config"
done
