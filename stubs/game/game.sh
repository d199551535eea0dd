#!/bin/sh
# Stand-in for the game process (Minecraft, a host that is not rebuilt). The backend serves this script as one of
# each profile's files and the launcher starts it in place of the game: it records the arguments it was given in
# the game directory (launch-arguments.txt, one per line) and stays up until it is ended.
dir=$(pwd)
previous=""
for argument in "$@"; do
    [ "$previous" = "--gameDir" ] && dir=$argument
    previous=$argument
done
printf '%s\n' "$@" > "$dir/launch-arguments.txt"
while :; do sleep 1; done
