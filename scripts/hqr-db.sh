#!/usr/bin/env bash
# The HQR database for runs and tests: a private MariaDB server (its own data folder and socket,
# localhost only, --lower-case-table-names=1) with the database HQR loaded from IposCoreXPO/hqr.sql.
#   scripts/hqr-db.sh start   installs mariadb-server when missing, starts the server, creates HQR
#   scripts/hqr-db.sh reset   drops HQR and loads the schema again (server started if needed)
#   scripts/hqr-db.sh stop    stops the server this script started, and nothing else
# HQR_DB_DIR (default .hqrdb) and HQR_DB_PORT (default 3307) choose the folder and the port;
# the connection string for them is printed by: scripts/hqr-db.sh connstr
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=$(realpath -m "${HQR_DB_DIR:-$root/.hqrdb}")
port=${HQR_DB_PORT:-3307}
sock=$dir/mysqld.sock
sql() { mariadb --socket="$sock" -uroot "$@"; }

running() { [ -f "$dir/mysqld.pid" ] && kill -0 "$(cat "$dir/mysqld.pid")" 2>/dev/null; }

load() {
  sql -e "DROP DATABASE IF EXISTS HQR; CREATE DATABASE HQR;
    CREATE USER IF NOT EXISTS 'hqr'@'localhost' IDENTIFIED BY 'hqr';
    CREATE USER IF NOT EXISTS 'hqr'@'127.0.0.1' IDENTIFIED BY 'hqr';
    GRANT ALL ON HQR.* TO 'hqr'@'localhost'; GRANT ALL ON HQR.* TO 'hqr'@'127.0.0.1';"
  sql HQR < "$root/IposCoreXPO/hqr.sql"
}

start() {
  if ! command -v mariadbd >/dev/null; then
    sudo_=""; [ "$(id -u)" = 0 ] || sudo_=sudo
    $sudo_ apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo_ apt-get install -y -qq mariadb-server >/dev/null
  fi
  running && return 0
  mkdir -p "$dir"
  if [ ! -d "$dir/data/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$dir/data" --user="$(id -un)" --auth-root-authentication-method=socket >"$dir/install.log" 2>&1
    fresh=1
  fi
  mariadbd --no-defaults --datadir="$dir/data" --socket="$sock" --port="$port" --bind-address=127.0.0.1 \
    --pid-file="$dir/mysqld.pid" --lower-case-table-names=1 --user="$(id -un)" \
    --log-error="$dir/error.log" --innodb-buffer-pool-size=64M >/dev/null 2>&1 &
  for _ in $(seq 60); do sql -e "SELECT 1" >/dev/null 2>&1 && break; sleep 0.5; done
  sql -e "SELECT 1" >/dev/null || { cat "$dir/error.log" >&2; exit 1; }
  [ -n "${fresh:-}" ] && load || true
}

case "${1:-start}" in
  start) start ;;
  reset) start; load ;;
  stop) if running; then kill "$(cat "$dir/mysqld.pid")"; while running; do sleep 0.2; done; fi ;;
  connstr) echo "XpoProvider=MySql;Server=127.0.0.1;Port=$port;Database=HQR;User ID=hqr;Password=hqr" ;;
  *) echo "usage: $0 start|reset|stop|connstr" >&2; exit 2 ;;
esac
