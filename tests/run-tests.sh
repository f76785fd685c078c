#!/usr/bin/env bash
# E-Mail Janitor: the single test command.
#
#   bash tests/run-tests.sh              -> dotnet test EmailJanitor.sln (from the repo root)
#   bash tests/run-tests.sh CMD ARGS...  -> runs CMD ARGS... instead
#
# Runs the command next to a private, throw-away Dovecot IMAP server (must run as root):
#   - imaps on 127.0.0.1:10993 and 993, plain/STARTTLS imap on 127.0.0.1:10143
#   - certificate for imap.gmail.com / imap.mail.yahoo.com / localhost, signed by a test CA
#     that is added to the system trust store; both host names point to 127.0.0.1 in /etc/hosts.
#     The test CA's revocation list is served on localhost:10080 (named in the certificate),
#     so clients check revocation as usual (MailKit's CheckCertificateRevocation stays on).
#   - fixed accounts janitor.test@gmail.com / app-password-gmail and
#     janitor.test@yahoo.com / app-password-yahoo; tests may append their own accounts to
#     $EMAILJANITOR_TEST_IMAP_USERS (Dovecot rereads it at each login, no restart needed).
#     Append each line with a single write. Dovecot checks the file at most once per second,
#     so a login in the same second as an earlier login may not see the new line yet:
#     wait ~1.1 s after appending.
set -euo pipefail

IMAPS_PORT=10993
IMAP_PORT=10143
CRL_PORT=10080
CA_TRUST_FILE=/usr/local/share/ca-certificates/emailjanitor-test-ca.crt
REPO_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"

log() { echo "run-tests: $*" >&2; }
die() { log "ERROR: $*"; exit 1; }

[ "$(id -u)" -eq 0 ] || die "must run as root (installs packages, trusts a test CA, edits /etc/hosts)"

# --- 1. Packages ---------------------------------------------------------------------------
missing=()
{ command -v dovecot && command -v doveadm && [ -x /usr/lib/dovecot/imap ]; } >/dev/null 2>&1 \
  || missing+=(dovecot-imapd)
command -v openssl >/dev/null 2>&1 || missing+=(openssl)
command -v update-ca-certificates >/dev/null 2>&1 || missing+=(ca-certificates)
if [ ${#missing[@]} -gt 0 ]; then
  log "installing ${missing[*]} (the packaged dovecot service may fail to start here; ignored)"
  apt-get update </dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}" </dev/null
fi

# A run killed before its cleanup may have left its servers on the ports: refuse rather than
# reuse or stop them (only one run of this script fits on a machine).
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for port in $IMAPS_PORT $IMAP_PORT 993 $CRL_PORT; do
  if port_open "$port"; then die "port $port is in use (another run of this script, or one killed before its cleanup)"; fi
done

# --- 2. Private temp dir -------------------------------------------------------------------
DIR="$(mktemp -d /tmp/emailjanitor-imap.XXXXXX)"
chmod 755 "$DIR"                      # user nobody must be able to traverse it
DOVECOT_PID=""
CRL_PID=""

cleanup() {
  local rc=$?
  [ -z "$CRL_PID" ] || kill -TERM "$CRL_PID" 2>/dev/null || true
  if [ -n "$DOVECOT_PID" ]; then
    kill -TERM "$DOVECOT_PID" 2>/dev/null || true   # the master stops its own worker processes
    wait "$DOVECOT_PID" 2>/dev/null || true
  fi
  rm -rf "$DIR"
  exit "$rc"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

mkdir -p "$DIR/run" "$DIR/state" "$DIR/ssl" "$DIR/mail" "$DIR/home"
chown 65534:65534 "$DIR/mail" "$DIR/home"   # mail processes run as nobody/nogroup
chmod 755 "$DIR/mail" "$DIR/home"

# --- 3. Test CA + server certificate, trusted system-wide ----------------------------------
# A new CA name each run: .NET caches a CA's revocation list by the CA's name, and a cached
# list signed by an earlier run's key would fail the next run's revocation check.
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -sha256 \
  -keyout "$DIR/ssl/ca.key" -out "$DIR/ssl/ca.crt" \
  -subj "/CN=E-Mail Janitor Test CA $(date -u +%Y%m%dT%H%M%S) $$" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -sha256 \
  -keyout "$DIR/ssl/server.key" -out "$DIR/ssl/server.csr" -subj "/CN=imap.gmail.com" 2>/dev/null
cat >"$DIR/ssl/server.ext" <<EOF
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:imap.gmail.com,DNS:imap.mail.yahoo.com,DNS:localhost
crlDistributionPoints=URI:http://localhost:$CRL_PORT/test-ca.crl
EOF
openssl x509 -req -in "$DIR/ssl/server.csr" -CA "$DIR/ssl/ca.crt" -CAkey "$DIR/ssl/ca.key" \
  -CAcreateserial -days 30 -sha256 -extfile "$DIR/ssl/server.ext" -out "$DIR/ssl/server.crt" 2>/dev/null
chmod 600 "$DIR/ssl/"*.key

# The CA's (empty) revocation list, served on localhost: clients check revocation as they do
# against the real providers (MailKit's CheckCertificateRevocation stays on).
mkdir -p "$DIR/crl"
: >"$DIR/ssl/index.txt"
echo 01 >"$DIR/ssl/crlnumber"
printf '[ca]\ndefault_ca = test_ca\n[test_ca]\ndatabase = %s\ncrlnumber = %s\ndefault_md = sha256\ndefault_crl_days = 30\n' \
  "$DIR/ssl/index.txt" "$DIR/ssl/crlnumber" >"$DIR/ssl/ca.cnf"
openssl ca -config "$DIR/ssl/ca.cnf" -gencrl -keyfile "$DIR/ssl/ca.key" -cert "$DIR/ssl/ca.crt" \
  -out "$DIR/ssl/ca.crl.pem" 2>/dev/null
openssl crl -in "$DIR/ssl/ca.crl.pem" -outform DER -out "$DIR/crl/test-ca.crl"
python3 -m http.server "$CRL_PORT" --bind 127.0.0.1 --directory "$DIR/crl" >"$DIR/crl.out" 2>&1 &
CRL_PID=$!

# Same file name every run: the previous run's CA is replaced, not added.
install -m 644 "$DIR/ssl/ca.crt" "$CA_TRUST_FILE"
update-ca-certificates >/dev/null 2>&1 || die "update-ca-certificates failed"
# update-ca-certificates only rehashes when files are added/removed, not replaced.
openssl rehash /etc/ssl/certs >/dev/null 2>&1 || true

# --- 4. Host names -> 127.0.0.1 (append only if missing) -----------------------------------
for host in imap.gmail.com imap.mail.yahoo.com; do
  grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]](.*[[:space:]])?${host//./\\.}([[:space:]]|$)" /etc/hosts \
    || echo "127.0.0.1 $host" >>/etc/hosts
done

# --- 5. Dovecot config (absolute paths; Dovecot does not expand shell variables) ----------
cat >"$DIR/dovecot.conf" <<EOF
base_dir = $DIR/run
state_dir = $DIR/state
log_path = $DIR/dovecot.log
protocols = imap
listen = 127.0.0.1

ssl = yes
ssl_cert = <$DIR/ssl/server.crt
ssl_key = <$DIR/ssl/server.key
ssl_dh = </usr/share/dovecot/dh.pem
ssl_min_protocol = TLSv1.2

disable_plaintext_auth = no
auth_mechanisms = plain login
auth_verbose = yes
auth_failure_delay = 0
first_valid_uid = 100

passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = passwd-file
  args = username_format=%u $DIR/users
}

mail_location = maildir:$DIR/mail/%u

namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Junk {
    special_use = \\Junk
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
  mailbox Archive {
    special_use = \\Archive
    auto = subscribe
  }
}

service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    address = 127.0.0.1
    port = $IMAPS_PORT
    ssl = yes
  }
  # The providers' own port: a saved account reconnects with its provider's endpoint (993).
  inet_listener imaps_provider {
    address = 127.0.0.1
    port = 993
    ssl = yes
  }
}

# No auth penalty (extra 2..15 s per repeated failed login from 127.0.0.1):
# the auth process cannot reach a mode-0 anvil-auth-penalty socket, so penalties are off.
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}

# doveadm (e.g. "doveadm -c \$EMAILJANITOR_TEST_DOVECOT_CONF kick USER") talks to these
service stats {
  unix_listener stats-reader {
    mode = 0666
  }
  unix_listener stats-writer {
    mode = 0666
  }
}
EOF

# --- 6. Fixed test accounts (tests may append more lines at run time) ---------------------
cat >"$DIR/users" <<EOF
janitor.test@gmail.com:{PLAIN}app-password-gmail:65534:65534::$DIR/home/janitor.test@gmail.com::
janitor.test@yahoo.com:{PLAIN}app-password-yahoo:65534:65534::$DIR/home/janitor.test@yahoo.com::
EOF
chmod 644 "$DIR/users"   # the auth process (user dovecot) reads it; tests (root) append to it

# --- 7. Start Dovecot, wait for it --------------------------------------------------------
dovecot -F -c "$DIR/dovecot.conf" </dev/null >>"$DIR/dovecot.out" 2>&1 &
DOVECOT_PID=$!

# Ready = imaps port open and the plain port sends the "* OK" greeting (login + auth are up).
imap_ready() {
  port_open "$IMAPS_PORT" || return 1
  (exec 3<>"/dev/tcp/127.0.0.1/$IMAP_PORT" && IFS= read -r -t 3 line <&3 && [[ "$line" == "* OK"* ]]) 2>/dev/null
}
for _ in $(seq 150); do      # up to ~15 s
  imap_ready && break
  kill -0 "$DOVECOT_PID" 2>/dev/null || break
  sleep 0.1
done
if ! imap_ready; then
  log "dovecot did not come up on port $IMAPS_PORT; output and log:"
  cat "$DIR/dovecot.out" "$DIR/dovecot.log" >&2 2>/dev/null || true
  exit 1
fi
log "dovecot running (PID $DOVECOT_PID, dir $DIR)"

# --- 8. Environment for the tests ---------------------------------------------------------
export EMAILJANITOR_TEST_IMAP_USERS="$DIR/users"
export EMAILJANITOR_TEST_DOVECOT_CONF="$DIR/dovecot.conf"
export EMAILJANITOR_TEST_IMAP_HOME="$DIR/home"

# --- 9. Run the tests ---------------------------------------------------------------------
cd "$REPO_ROOT"
set +e
if [ $# -gt 0 ]; then
  "$@"
else
  dotnet test EmailJanitor.sln
fi
rc=$?
set -e
exit "$rc"   # the EXIT trap stops dovecot and removes $DIR
