# Builds and starts the program in its output folder, with the database made from
# src/xmlschemarepository.sql and stubs/webserver.py as its HTTP proxy for www.w3.org.
set -e
dotnet build src -v q -nologo
cd src/bin/Debug/net48
rm -f xmlschemarepository.db
sqlite3 xmlschemarepository.db < xmlschemarepository.sql
python3 ../../../../stubs/webserver.py 8231 &
trap 'kill $!' EXIT
sleep 1
http_proxy=http://127.0.0.1:8231 mono XmlResolvers.exe
