#!/usr/bin/env bash
# Stand-in for Windows' npm.cmd: hands on to this machine's npm.
exec npm "$@"
