#!/bin/sh
# Stand-in for the cross-promo SDK's server: serves www/ (campaigns.json and blank placeholder files) on this machine.
exec python3 -m http.server "${PORT:-8642}" --bind 127.0.0.1 --directory "$(dirname "$0")/www"
