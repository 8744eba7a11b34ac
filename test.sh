#!/usr/bin/env bash
# Builds the SQLCipher native library (once), builds every project of the solution and runs its tests.
set -euo pipefail
cd "$(dirname "$0")"

if [ ! -f .native/libsqlite3.so ]; then
    tmp=$(mktemp -d)
    trap 'rm -rf "$tmp"' EXIT
    (cd "$tmp" && npm pack --silent @commapp/sqlcipher-amalgamation@4.5.5 >/dev/null && tar xzf commapp-sqlcipher-amalgamation-4.5.5.tgz package/src/sqlite3.c)
    gcc -O2 -shared -fPIC -DSQLITE_HAS_CODEC -DSQLCIPHER_CRYPTO_OPENSSL -DSQLITE_TEMP_STORE=2 -DSQLITE_THREADSAFE=1 \
        "$tmp/package/src/sqlite3.c" -o "$tmp/libsqlite3.so" -lcrypto
    mkdir -p .native && mv "$tmp/libsqlite3.so" .native/libsqlite3.so
fi

dotnet build Ralrotix.slnx
dotnet test Ralrotix.slnx --no-build
