#!/usr/bin/env bash
# Starts the SQL Server and SMTP stand-ins, then the site on http://127.0.0.1:${SITE_PORT:-5080}.
# The site's settings files (conf_site_web.xml ...) live in var/, its working directory.
set -eu
cd "$(dirname "$0")/.."
racine="$PWD"
port_sql="${SQL_PORT:-14330}"
mkdir -p var
bash stubs/SqlServer/start.sh "$port_sql" "$racine/var"
# Mail goes to the SMTP stand-in named by the infos_mail row (127.0.0.1:2525, STARTTLS).
bash stubs/smtp/start.sh 2525 "$racine/var/smtp"
if [ ! -f var/conf_site_web.xml ]; then
    cat > var/conf_site_web.xml <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration><adresse_serveur>127.0.0.1</adresse_serveur><instance>SQLEXPRESS,$port_sql</instance><catalogue>BRALEZO</catalogue></configuration>
XML
fi
dotnet build src/BraleZo.Siteweb.csproj -nologo -v q -o var/bin
export NTLM_USER_FILE="$racine/stubs/SqlServer/ntlm_users.txt"
# The SMTP stand-in's self-signed certificate is the one the site trusts.
export SSL_CERT_FILE="$racine/var/smtp/smtp-cert.pem"
# Development: the static files of the site and of the Syncfusion stand-in are served from their projects.
export ASPNETCORE_ENVIRONMENT=Development
# The business runs the site on French systems: amounts and dates in the French format.
export LANG=fr_FR.UTF-8
cd var
exec dotnet bin/BraleZo.Siteweb.dll --urls "http://127.0.0.1:${SITE_PORT:-5080}"
