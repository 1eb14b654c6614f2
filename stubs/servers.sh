#!/bin/bash
# Starts the update server stand-ins on 127.0.0.1 that are not up yet (HTTP on 8765, FTP on 2121) and prints their process ids.
cd "$(dirname "$0")"
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
start() {
	up $1 && return
	"${@:2}" >/dev/null 2>&1 &
	echo $!
	for i in $(seq 50); do up $1 && return; sleep 0.1; done
	echo "stand-in on port $1 did not start" >&2; exit 1
}
start 8765 python3 -m http.server 8765 --bind 127.0.0.1 --directory server
start 2121 /usr/bin/python3 ftpserver.py 2121
