#!/usr/bin/env bash
# Stops what scripts/start.sh started.
cd "$(dirname "$0")/.."
for f in .run/fastcgi-site.pid .run/fastcgi-stubs.pid .run/directory.pid .run/nginx.pid.start; do
    if [ -f "$f" ]; then
        kill "$(cat "$f")" 2>/dev/null || true
        rm -f "$f"
    fi
done
sleep 1
