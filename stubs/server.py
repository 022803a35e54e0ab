# Stand-in for the update server (https://launcher-updates.example/updates/), which can't be had
# here: HTTPS on localhost serving the published folder as static files.
# Usage: python3 server.py WWW CERT KEY PORT
import functools, http.server, ssl, sys

www, cert, key, port = sys.argv[1:5]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
