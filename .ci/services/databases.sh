# Sourced by .ci/run: installs what a clean machine lacks for the database tests (PostgreSQL, MariaDB,
# unixODBC with the SQLite ODBC driver) and starts PostgreSQL on 127.0.0.1:55432 and MariaDB on
# 127.0.0.1:53306 as throwaway instances under a temporary folder, each with an empty database "test".
# Tests read TEST_POSTGRES and TEST_MARIADB (connection strings) and default to these same values.
need=()
command -v initdb >/dev/null || [ -x /usr/lib/postgresql/15/bin/initdb ] || need+=(postgresql)
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || need+=(mariadb-server)
[ -f /usr/lib/x86_64-linux-gnu/odbc/libsqlite3odbc.so ] || need+=(unixodbc odbcinst libsqliteodbc)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi

dbroot=$(mktemp -d /tmp/ci-db.XXXXXX)
chmod 755 "$dbroot"
pgbin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
mkdir -p "$dbroot/pg" && [ "$(id -u)" = 0 ] && chown postgres "$dbroot/pg"
as_pg "$pgbin/initdb" -D "$dbroot/pg/data" -U postgres --auth=trust >/dev/null
as_pg "$pgbin/pg_ctl" -D "$dbroot/pg/data" -l "$dbroot/pg/log" -w \
    -o "-p 55432 -k $dbroot/pg -c listen_addresses=127.0.0.1" start >/dev/null
cleanup+=("as_pg $pgbin/pg_ctl -D $dbroot/pg/data -m immediate stop >/dev/null")
as_pg "$pgbin/psql" -h 127.0.0.1 -p 55432 -U postgres -qc "create database test" >/dev/null

mkdir -p "$dbroot/my"
mariadb-install-db --no-defaults --datadir="$dbroot/my/data" --user="$(id -un)" --auth-root-authentication-method=normal >/dev/null 2>&1
mariadbd --no-defaults --datadir="$dbroot/my/data" --socket="$dbroot/my/sock" --port=53306 \
    --bind-address=127.0.0.1 --skip-name-resolve --user="$(id -un)" --pid-file="$dbroot/my/pid" >"$dbroot/my/log" 2>&1 &
cleanup+=("kill $! 2>/dev/null")
for _ in $(seq 60); do mariadb --no-defaults -S "$dbroot/my/sock" -uroot -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
mariadb --no-defaults -S "$dbroot/my/sock" -uroot -e "create database if not exists test; create user 'test'@'%' identified by 'test'; grant all on *.* to 'test'@'%';"

export TEST_POSTGRES="Host=127.0.0.1;Port=55432;Username=postgres;Database=test"
export TEST_MARIADB="Server=127.0.0.1;Port=53306;Uid=test;Pwd=test;Database=test"
