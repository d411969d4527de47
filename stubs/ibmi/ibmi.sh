#!/usr/bin/env bash
# Stand-in for the IBM i host (Db2 for i and its host servers), which cannot be had here.
#
#   ibmi.sh start    a private PostgreSQL 15 cluster, run by a non-root user, listening on
#                    127.0.0.1:8471 (the database host server), plain TCP listeners on
#                    127.0.0.1:8476 (signon) and 127.0.0.1:8470 (central), the user profile
#                    IBMI_USER with the password IBMI_PASSWORD, and the SQL that stands in for
#                    the system (the *.sql files beside this script, in name order).
#   ibmi.sh stop     stops all of it.
#   ibmi.sh status   says whether it runs.
#
# Settings (environment):
#   IBMI_USER         user profile (default MIBETO; profiles are upper case)
#   IBMI_PASSWORD     its password (default mibeto)
#   IBMI_SYSTEM_NAME  system name the host reports (default IBMISTUB)
#   IBMI_RELEASE      release the host reports, as QRELEASE (default V7R5M0)
#   IBMI_HOME         working folder of the cluster (default /tmp/mibeto-ibmi)
#
# A start always lays a fresh system: what was created before is gone.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
IBMI_USER="$(printf '%s' "${IBMI_USER:-MIBETO}" | tr '[:lower:]' '[:upper:]')"
IBMI_PASSWORD="${IBMI_PASSWORD:-mibeto}"
IBMI_SYSTEM_NAME="$(printf '%s' "${IBMI_SYSTEM_NAME:-IBMISTUB}" | tr '[:lower:]' '[:upper:]')"
IBMI_RELEASE="${IBMI_RELEASE:-V7R5M0}"
IBMI_HOME="${IBMI_HOME:-/tmp/mibeto-ibmi}"

ADDRESS=127.0.0.1
DATABASE_PORT=8471
SIGNON_PORT=8476
CENTRAL_PORT=8470
# The one database of the host: the stub driver (stubs/JtOpen) connects to it.
DATABASE=ibmi

DATA="$IBMI_HOME/data"
RUN="$IBMI_HOME/run"
LOG="$IBMI_HOME/postgres.log"
LISTENERS_PID="$IBMI_HOME/listeners.pid"

pg_bin() {
    local bin
    for bin in /usr/lib/postgresql/15/bin /usr/lib/postgresql/*/bin; do
        if [[ -x "$bin/initdb" ]]; then
            echo "$bin"
            return
        fi
    done
}

# Commands run as the service user: PostgreSQL refuses to run as root.
as_service() {
    if [[ "$(id -u)" -eq 0 ]]; then
        runuser -u "$SERVICE_USER" -- "$@"
    else
        "$@"
    fi
}

setup_service_user() {
    if [[ "$(id -u)" -eq 0 ]]; then
        SERVICE_USER=postgres
        if ! id "$SERVICE_USER" >/dev/null 2>&1; then
            useradd --system --no-create-home --shell /usr/sbin/nologin "$SERVICE_USER"
        fi
    else
        SERVICE_USER="$(id -un)"
    fi
}

port_open() {
    (exec 3<>"/dev/tcp/$ADDRESS/$1") 2>/dev/null
}

psql_admin() {
    as_service "$PG/psql" -X -q -v ON_ERROR_STOP=1 -h "$RUN" -p "$DATABASE_PORT" -U postgres "$@"
}

stop() {
    if [[ -f "$LISTENERS_PID" ]]; then
        kill "$(cat "$LISTENERS_PID")" 2>/dev/null || true
        rm -f "$LISTENERS_PID"
    fi
    PG="$(pg_bin)"
    if [[ -n "$PG" && -f "$DATA/postmaster.pid" ]]; then
        setup_service_user
        as_service "$PG/pg_ctl" -D "$DATA" -m fast -w stop >/dev/null || true
    fi
    echo "IBM i stand-in stopped."
}

start() {
    stop >/dev/null
    PG="$(pg_bin)"
    if [[ -z "$PG" ]]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
        PG="$(pg_bin)"
    fi
    # The cluster is private: the distribution's own cluster, if any, is left alone.
    setup_service_user

    for port in "$DATABASE_PORT" "$SIGNON_PORT" "$CENTRAL_PORT"; do
        if port_open "$port"; then
            echo "Port $port on $ADDRESS is already in use." >&2
            exit 1
        fi
    done

    rm -rf "$IBMI_HOME"
    mkdir -p "$DATA" "$RUN"
    chmod 755 "$IBMI_HOME"
    chown -R "$SERVICE_USER" "$IBMI_HOME"
    chmod 700 "$DATA"

    as_service "$PG/initdb" -D "$DATA" -U postgres -E UTF8 --locale=C.UTF-8 \
        --auth-local=peer --auth-host=scram-sha-256 >/dev/null
    cat >"$DATA/pg_hba.conf" <<EOF
local all postgres peer map=service
host  all all $ADDRESS/32 scram-sha-256
EOF
    echo "service $SERVICE_USER postgres" >"$DATA/pg_ident.conf"
    chown "$SERVICE_USER" "$DATA/pg_hba.conf" "$DATA/pg_ident.conf"

    as_service "$PG/pg_ctl" -D "$DATA" -l "$LOG" -w -t 60 \
        -o "-c listen_addresses=$ADDRESS -c port=$DATABASE_PORT -c unix_socket_directories=$RUN -c max_connections=300 -c fsync=off -c synchronous_commit=off -c full_page_writes=off" \
        start >/dev/null

    psql_admin -d postgres -v profile="$IBMI_USER" -v password="$IBMI_PASSWORD" -v db="$DATABASE" <<'EOF'
CREATE ROLE :"profile" LOGIN PASSWORD :'password';
CREATE DATABASE :"db" TEMPLATE template0 ENCODING 'UTF8';
GRANT CONNECT, CREATE, TEMPORARY ON DATABASE :"db" TO :"profile";
EOF
    local sql
    for sql in "$HERE"/*.sql; do
        psql_admin -d "$DATABASE" -v system_name="$IBMI_SYSTEM_NAME" -v release="$IBMI_RELEASE" \
            -v db="$DATABASE" <"$sql" >/dev/null
    done

    # The signon and central host servers: plain listeners, the preflight only probes them.
    local python
    python="$(command -v /usr/bin/python3 || command -v python3)"
    as_service setsid "$python" - "$LISTENERS_PID" "$ADDRESS" "$SIGNON_PORT" "$CENTRAL_PORT" \
        <"$HERE/listeners.py" >/dev/null 2>&1 &
    for _ in $(seq 50); do
        if port_open "$SIGNON_PORT" && port_open "$CENTRAL_PORT"; then
            break
        fi
        sleep 0.1
    done
    if ! port_open "$SIGNON_PORT" || ! port_open "$CENTRAL_PORT"; then
        echo "The host-server listeners did not start." >&2
        stop >/dev/null
        exit 1
    fi

    echo "IBM i stand-in $IBMI_SYSTEM_NAME ($IBMI_RELEASE) on $ADDRESS, ports $CENTRAL_PORT, $DATABASE_PORT and $SIGNON_PORT; user profile $IBMI_USER."
}

status() {
    if port_open "$DATABASE_PORT" && port_open "$SIGNON_PORT" && port_open "$CENTRAL_PORT"; then
        echo "IBM i stand-in running on $ADDRESS."
    else
        echo "IBM i stand-in not running."
        return 1
    fi
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    status) status ;;
    *) echo "usage: $0 start|stop|status" >&2; exit 2 ;;
esac
