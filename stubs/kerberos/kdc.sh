#!/usr/bin/env bash
# Stand-in of the Windows domain sign-in: a private MIT Kerberos realm IPOS.TEST whose KDC listens on
# 127.0.0.1 only, with the service principal HTTP/localhost (its key in a keytab for the Web API's
# Negotiate sign-in) and the user ipos, password ipos.
#   stubs/kerberos/kdc.sh start   installs krb5-kdc, krb5-admin-server, krb5-user when missing, creates the
#                                 realm on first use, starts krb5kdc, writes the environment to KDC_DIR/env
#   stubs/kerberos/kdc.sh stop    stops the KDC this script started, and nothing else
#   stubs/kerberos/kdc.sh env     prints the environment a caller and the Web API need (KRB5_CONFIG, KRB5_KTNAME)
# KDC_DIR (default .run/kdc under the repository) and KDC_PORT (default 8188) choose the folder and the port.
# A caller then signs in with: . KDC_DIR/env; echo ipos | kinit ipos; curl --negotiate -u : http://localhost:PORT/api/...
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
dir=$(realpath -m "${KDC_DIR:-$root/.run/kdc}")
port=${KDC_PORT:-8188}
realm=IPOS.TEST
export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf

running() { [ -f "$dir/kdc.pid" ] && kill -0 "$(cat "$dir/kdc.pid")" 2>/dev/null; }

env_lines() { printf 'export KRB5_CONFIG=%s\nexport KRB5_KTNAME=%s\n' "$dir/krb5.conf" "$dir/http.keytab"; }

start() {
  if ! command -v krb5kdc >/dev/null || ! command -v kadmin.local >/dev/null || ! command -v kinit >/dev/null; then
    sudo_=""; [ "$(id -u)" = 0 ] || sudo_=sudo
    $sudo_ apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo_ apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user >/dev/null
  fi
  running && return 0
  mkdir -p "$dir"
  cat >"$dir/krb5.conf" <<CONF
[libdefaults]
  default_realm = $realm
  dns_canonicalize_hostname = false
  rdns = false
  dns_lookup_kdc = false
  dns_lookup_realm = false
  default_ccache_name = FILE:$dir/ccache
[realms]
  $realm = {
    kdc = 127.0.0.1:$port
  }
[domain_realm]
  localhost = $realm
CONF
  cat >"$dir/kdc.conf" <<CONF
[kdcdefaults]
  kdc_listen = 127.0.0.1:$port
  kdc_tcp_listen = 127.0.0.1:$port
[realms]
  $realm = {
    database_name = $dir/principal
    key_stash_file = $dir/stash
  }
[logging]
  kdc = FILE:$dir/kdc.log
CONF
  if [ ! -f "$dir/principal" ]; then
    kdb5_util create -s -r "$realm" -P "$(head -c 24 /dev/urandom | base64)" >"$dir/create.log" 2>&1
    kadmin.local -q "addprinc -randkey HTTP/localhost" >>"$dir/create.log" 2>&1
    kadmin.local -q "addprinc -pw ipos ipos" >>"$dir/create.log" 2>&1
    kadmin.local -q "ktadd -k $dir/http.keytab HTTP/localhost" >>"$dir/create.log" 2>&1
  fi
  krb5kdc -P "$dir/kdc.pid"
  for _ in $(seq 20); do running && break; sleep 0.2; done
  running || { cat "$dir/kdc.log" >&2; exit 1; }
  env_lines >"$dir/env"
}

case "${1:-start}" in
  start) start; env_lines ;;
  stop) if running; then kill "$(cat "$dir/kdc.pid")"; while running; do sleep 0.2; done; rm -f "$dir/kdc.pid"; fi ;;
  env) env_lines ;;
  *) echo "usage: $0 start|stop|env" >&2; exit 2 ;;
esac
