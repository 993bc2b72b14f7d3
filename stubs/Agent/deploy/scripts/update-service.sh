#!/usr/bin/env bash
# Stand-in for the deploy folder's scripts/update-service.sh, which a server keeps after Hub.Servers.Deploy.Sync:
# update-service.sh <project> <contour> <image> <version> sets the contour's version of that image in its .env
# (<IMAGE>_VERSION) and brings its service up anew, through lib.sh's dc.
set -euo pipefail
. "$(dirname "$0")/lib.sh"
resolve_contour "$1" "$2"
require_contour
IMAGE="$3"; VERSION="$4"
VAR="$(printf %s "$IMAGE" | tr 'a-z-' 'A-Z_')_VERSION"
sed -i "/^$VAR=/d" "$DIR/.env"
echo "$VAR=$VERSION" >> "$DIR/.env"
dc up -d --no-deps "$IMAGE"
say "$TAG: $IMAGE $VERSION"
