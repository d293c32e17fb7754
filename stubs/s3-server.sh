#!/usr/bin/env bash
# Stand-in S3 server for development and tests: moto's S3 server (pip package moto) on 127.0.0.1.
# It accepts any access key and secret and keeps its objects in memory.
# Usage: stubs/s3-server.sh PORT DATA_DIR   (DATA_DIR holds the flask_cors shim moto needs; runs in the foreground)
# Needs Debian's python3-flask-cors (installed by .ci/run); only that module is put on the path, so pip's Flask stays in use.
set -euo pipefail
port=${1:?port}
data=${2:?data folder}
mkdir -p "$data/pythonpath"
ln -sfn /usr/lib/python3/dist-packages/flask_cors "$data/pythonpath/flask_cors"
export PYTHONPATH="$data/pythonpath${PYTHONPATH:+:$PYTHONPATH}"
exec moto_server -H 127.0.0.1 -p "$port"
