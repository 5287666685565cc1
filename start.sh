#!/usr/bin/env bash
# Starts the stand-ins from stubs/ and the relay against them on 127.0.0.1; run it built, inside
# netns.sh. Extra arguments go to the relay as settings, e.g. --Continue:LegacyLive=true.
set -eu
cd "$(dirname "$0")"
export RELAY_STATE_DIR=${RELAY_STATE_DIR:-/tmp/relay-state}
stub() { dotnet stubs/bin/Debug/net10.0/Stubs.dll "$1" --urls "http://127.0.0.1:$2" & }
trap 'kill $(jobs -p) 2>/dev/null' EXIT
stub bridge 5100; stub tautulli 5181; stub plex 5132; stub roku 8060
until (exec 3<>/dev/tcp/127.0.0.1/5100) 2>/dev/null; do sleep 0.2; done
dotnet src/bin/Debug/net10.0/EsplexRokuRelay.dll --urls http://127.0.0.1:5080 \
  --Relay:Upstream=http://127.0.0.1:5100 --Relay:PublicBaseUrl=http://127.0.0.1:5080 \
  --Relay:BootstrapSecret=stub-bootstrap-secret --Relay:ScopeUsers=alice,bob \
  --Relay:TokenFile="$RELAY_STATE_DIR/bearer.txt" --Relay:CacheDir="$RELAY_STATE_DIR/cache" \
  --Tautulli:BaseUrl=http://127.0.0.1:5181 --Tautulli:ApiKey=stub-tautulli-key \
  --Plex:BaseUrl=http://127.0.0.1:5132 --Plex:Token=stub-plex-token \
  --Roku:ServiceAllowlist=living-room "$@"
