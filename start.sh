#!/bin/bash
# Starts CyteTia under Mono against the stand-ins in stubs/: ./start.sh [options]; CONNECTION=ftp reads the manifest over FTP.
top=$(cd "$(dirname "$0")" && pwd)
exe=$top/src/bin/Release/net48/CyteTia.exe
[ -f "$exe" ] || dotnet build "$top/src" -c Release -v q -nologo || exit 1
"$top/stubs/servers.sh" >/dev/null || exit 1
export PATH="$top/stubs:$PATH" MONO_IOMAP=all
case "${LC_ALL:-${LANG:-C}}" in C | C.* | POSIX) unset LC_ALL; export LANG=en_CA.UTF-8 ;; esac
# Mono's own name stands for every managed process: run it as CyteTia, the name a second start looks for
mono=$(readlink -f "$(command -v mono)")
[ -x "${exe%.exe}" ] || { ln -f "$mono" "${exe%.exe}" 2>/dev/null || cp "$mono" "${exe%.exe}"; }
cd "$top/stubs/${CONNECTION:-http}" && exec "${exe%.exe}" "$exe" "$@"
