# Stand-in for www.w3.org, which these machines can't reach: a small web server on 127.0.0.1 that
# the program reaches as its HTTP proxy (http_proxy=http://127.0.0.1:PORT). It serves the files in
# stubs/www by the path of the URL that the request line carries. Usage: webserver.py PORT
import functools
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=folder))
print("listening", flush=True)
server.serve_forever()
