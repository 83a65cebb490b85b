# STAND-IN for the vendor's server host (Gateway.CheckCommunication's "storage..." address) in the
# README run of the CoreService: stubs/coreservice/run.sh names it as the HTTP proxy, so the
# program's requests reach this process on 127.0.0.1. It answers every request "404 stand-in" and
# serves no data: the server is reached (Gateway: Online), and nothing it says passes a check.
import http.server, sys

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self):
        body = b"stand-in: no data\n"
        self.send_response(404)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
    do_HEAD = do_GET = do_POST = do_PUT = do_DELETE = answer
    def log_message(self, fmt, *args):
        sys.stderr.write("[vendor stand-in] %s %s\n" % (self.command, self.path))

http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
