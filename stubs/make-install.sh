#!/usr/bin/env bash
# Lays out a stand-in install folder at $1: the stand-in app built as 轻语AI.exe (needs cc),
# an empty application.dat and the 用户数据 folder.
set -e
mkdir -p "$1/用户数据"
cc -o "$1/轻语AI.exe" "$(dirname "$0")/app.c"
touch "$1/application.dat"
