# Stand-in for the deploy folder's scripts/lib.sh, which a server keeps after Hub.Servers.Deploy.Sync (the agent's
# /deploy; the agent stand-in places this folder in each server agent's folder): only what the contour scripts use.
# No container runs: dc, docker and psql_* record what they are asked (the operation's log, and calls.log in the
# contour's folder) and keep there the state that later calls read: its containers (containers/<name>: running or
# exited) and the SQL recorded of each database (db/<name>.sql), which a dump holds and a restore replaces.
DEPLOY_ROOT="$HOME/deploy"
CONTOUR_ENV_TEMPLATE="$DEPLOY_ROOT/templates/contour.env"
ACME_SH="$HOME/.acme.sh/acme.sh"
# The services of every contour; each profile but dev adds its own (a module: hub, files, vpn_server, ...)
CONTOUR_SERVICES="postgres nginx eltatix processhandler_back processhandler_front auth configurator observer scheduler"

say() { echo "$*"; }
die() { echo "$*" >&2; exit 1; }
resolve_contour() { PROJECT="$1"; CONTOUR="$2"; TAG="$1-$2"; DIR="$HOME/opt/contours/$TAG"; }
require_contour() { [ -d "$DIR" ] || die "контура $TAG нет"; }
load_env() { set -a; . "$DIR/.env"; set +a; }
asked() { echo "$*" >&2; [ ! -d "$DIR" ] || echo "$*" >> "$DIR/calls.log"; }

# docker compose of the contour: [--profile P]... <command> [options] [services]; no services named: all of its profiles
dc() {
    asked dc "$@"
    local profiles="" services="" verb s
    while [ "${1:-}" = --profile ]; do profiles="$profiles $2"; shift 2; done
    verb="$1"; shift
    for s; do case "$s" in -*) ;; *) services="$services $s" ;; esac; done
    if [ -z "$services" ]; then
        services="$CONTOUR_SERVICES"
        for s in $profiles; do [ "$s" = dev ] || services="$services $s"; done
    fi
    [ "$verb" != down ] || { rm -rf "$DIR/containers"; return; }
    mkdir -p "$DIR/containers"
    for s in $services; do
        case "$verb" in
            config) echo "$s" ;;
            up|restart) echo running > "$DIR/containers/$TAG-$s" ;;
            stop) [ ! -f "$DIR/containers/$TAG-$s" ] || echo exited > "$DIR/containers/$TAG-$s" ;;
        esac
    done
}

docker() {
    asked docker "$@"
    local a db="" prev="" f
    case "$1" in
        ps) # the contour's containers (ps -a --filter name=^TAG-): their names (-q), or each as JSON
            for f in "$DIR"/containers/*; do
                [ -f "$f" ] || continue
                a=$(cat "$f")
                case " $* " in
                    *" -aq "*|*" -q "*) echo "${f##*/}" ;;
                    *) printf '{"Names":"%s","Image":"%s","State":"%s","Status":"%s"}\n' "${f##*/}" "${f##*/$TAG-}" "$a" \
                        "$([ "$a" = running ] && echo Up || echo Exited)" ;;
                esac
            done ;;
        rm) shift; for a; do rm -f "$DIR/containers/$a"; done ;;
        exec) # pg_dump answers what was recorded of its database (-d), pg_restore replaces it
            for a; do [ "$prev" != -d ] || db="$a"; prev="$a"; done
            case " $* " in
                *" pg_dump "*) cat "$DIR/db/$db.sql" 2>/dev/null || true ;;
                *" pg_restore "*) mkdir -p "$DIR/db"; cat > "$DIR/db/$db.sql" ;;
            esac ;;
    esac
}

# psql in the contour's database: its SQL (from stdin, or a file) is recorded; a query answers nothing
psql_run() { asked psql "$@"; mkdir -p "$DIR/db"; cat >> "$DIR/db/$1.sql"; }
psql_file() { asked psql "$@"; mkdir -p "$DIR/db"; cat "$2" >> "$DIR/db/$1.sql"; }

# An API key's secret as auth keeps it: encrypted with the key's id
encrypt_auth_password() { printf %s "$2" | openssl enc -aes-256-cbc -pbkdf2 -pass "pass:$1" -a -A; }
