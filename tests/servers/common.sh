# Shared helpers for tests/servers/*.start and *.stop (sourced, not run; tests/run only runs *.start/*.stop).
# Needs LOOKBACK_TEST_DIR (scratch folder) and, for .start, LOOKBACK_TEST_ENV (KEY=VALUE file).

: "${LOOKBACK_TEST_DIR:?set LOOKBACK_TEST_DIR to a scratch folder}"

die() { echo "$(basename "$0"): $*" >&2; exit 1; }

# need_pkgs PKG... : installs the Debian packages that are missing (apt-get update only when needed).
need_pkgs() {
  local missing=() p
  for p in "$@"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
  done
  [ ${#missing[@]} -eq 0 ] && return 0
  [ "$(id -u)" -eq 0 ] || die "must run as root to install: ${missing[*]}"
  # Keep package scripts from starting the system-wide daemons (Docker images already ship this file).
  local policy=/usr/sbin/policy-rc.d made_policy=
  if [ ! -e "$policy" ]; then printf '#!/bin/sh\nexit 101\n' > "$policy"; chmod 755 "$policy"; made_policy=1; fi
  local apt=(apt-get -y -q -o DPkg::Lock::Timeout=300)
  local rc=0
  if ! ls /var/lib/apt/lists/*_Packages >/dev/null 2>&1 ||
     ! DEBIAN_FRONTEND=noninteractive "${apt[@]}" install --no-install-recommends "${missing[@]}"; then
    "${apt[@]}" update &&
      DEBIAN_FRONTEND=noninteractive "${apt[@]}" install --no-install-recommends "${missing[@]}" || rc=1
  fi
  [ -n "$made_policy" ] && rm -f "$policy"
  [ $rc -eq 0 ] || die "could not install: ${missing[*]}"
}

# need_user NAME HOME : a system user with no login shell. HOME stays the same across runs (the servers'
# configs name this run's folders themselves), so a run never has to change a user another run may be using.
need_user() {
  if ! id -u "$1" >/dev/null 2>&1; then
    useradd --system --user-group --no-create-home --shell /usr/sbin/nologin --home-dir "$2" "$1" ||
      die "could not create user $1"
  elif [ "$(getent passwd "$1" | cut -d: -f6)" != "$2" ]; then
    usermod --home "$2" "$1" >/dev/null 2>&1 || true
  fi
}

# open_path DIR : lets the test users walk down to DIR (mktemp -d makes LOOKBACK_TEST_DIR 0700).
open_path() {
  local d top
  d="$(realpath -m "$1")"; top="$(realpath -m "$LOOKBACK_TEST_DIR")"
  while [ "$d" != / ]; do
    case "$d" in
      "$top"|"$top"/*) chmod o+x "$d" ;;
      *) case "$(stat -c %A "$d")" in ?????????[xt]) ;; *) die "test users cannot enter $d; use a LOOKBACK_TEST_DIR under /tmp" ;; esac ;;
    esac
    d="$(dirname "$d")"
  done
}

port_busy() { (exec 3<>"/dev/tcp/$1/$2") 2>/dev/null; }

# wait_port HOST PORT NAME LOG : waits up to 20 s for the port to accept connections.
wait_port() {
  local i
  for i in $(seq 1 100); do
    port_busy "$1" "$2" && return 0
    sleep 0.2
  done
  [ -n "${4:-}" ] && [ -e "$4" ] && tail -n 20 "$4" >&2
  die "$3 did not start on $1:$2"
}

# set_env KEY VALUE : (re)writes one line of $LOOKBACK_TEST_ENV.
set_env() {
  : "${LOOKBACK_TEST_ENV:?set LOOKBACK_TEST_ENV to the file that receives KEY=VALUE lines}"
  touch "$LOOKBACK_TEST_ENV"
  sed -i "/^$1=/d" "$LOOKBACK_TEST_ENV"
  printf '%s=%s\n' "$1" "$2" >> "$LOOKBACK_TEST_ENV"
}

# stop_pidfile FILE COMM : stops the process in FILE if it is still COMM; quiet when nothing runs.
stop_pidfile() {
  local f="$1" pid i
  [ -s "$f" ] || { rm -f "$f"; return 0; }
  pid="$(tr -dc 0-9 < "$f")"
  if [ -n "$pid" ] && [ "$(cat "/proc/$pid/comm" 2>/dev/null)" = "$2" ]; then
    kill "$pid" 2>/dev/null
    for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid" 2>/dev/null
  fi
  rm -f "$f"
  return 0
}
