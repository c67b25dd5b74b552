#!/bin/bash
# Creates the sample app's PostgreSQL and MariaDB/MySQL databases, user and tables, as appsettings.json
# names them (user and password dotnetcoreapp). Run as root with both servers running; safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE dotnetcoreapp LOGIN PASSWORD ''dotnetcoreapp'''
 WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dotnetcoreapp')\gexec
SELECT 'CREATE DATABASE dotnetcoreapp OWNER dotnetcoreapp'
 WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'dotnetcoreapp')\gexec
SQL
PGPASSWORD=dotnetcoreapp PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -U dotnetcoreapp -d dotnetcoreapp -f postgres.sql

mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS dotnetcoreapp;
CREATE USER IF NOT EXISTS 'dotnetcoreapp'@'localhost' IDENTIFIED BY 'dotnetcoreapp';
GRANT ALL PRIVILEGES ON dotnetcoreapp.* TO 'dotnetcoreapp'@'localhost';
SQL
mysql -h 127.0.0.1 -u dotnetcoreapp -pdotnetcoreapp dotnetcoreapp < mysql.sql
echo "databases ready"
