#!/bin/sh
# Stand-in: starts the FTP server of the simulated machine of stubs/sim-machine.xml (Debian python3-pyftpdlib) on
# its address, port 21, with the account FTPManager.cs logs in with. Uploads land in stubs/sim-ftp (the machine's
# ftpRoot), which the simulated machine installs from. Usage: stubs/run-ftp.sh [address]   (port 21 needs root)
dir=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir/sim-ftp"
exec /usr/bin/python3 -m pyftpdlib -i "${1:-127.0.0.1}" -p 21 -w -d "$dir/sim-ftp" -u root -P '<FTP_PASSWORD>'
