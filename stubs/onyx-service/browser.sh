#!/usr/bin/env bash
# Stand-in for the system browser while the ONYX service stand-in runs: chromium with the same
# host rules as ONYX Desktop, so the web app's pages (such as the pairing page) open here.
exec chromium --user-data-dir="${TMPDIR:-/tmp}/onyx-browser" --no-first-run --disable-background-networking \
  --host-resolver-rules="MAP messenger.example 127.0.0.1:${ONYX_SERVICE_HTTPS_PORT:-8443}" --ignore-certificate-errors "$@"
