#!/bin/sh
# Stand-in for the Dramenex update server (an outside service). Serves this folder over HTTP so
# that DRAMENEX_UPDATE_BASE_URL=http://127.0.0.1:PORT points the desktop supervisor's update check
# at <channel>/manifest.json here. The Velopack feed (Dramenex.PlatformServices UpdateChannelStore) also accepts this
# folder's path as DRAMENEX_UPDATE_BASE_URL and reads <channel>/releases.<os>.json from it.
# Usage: serve.sh [port]   (default 8765). Publish a release by editing the files under a channel.
cd "$(dirname "$0")" && exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1
