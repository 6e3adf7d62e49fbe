"""Shared plumbing of the stand-in servers in this folder (nebula_server.py, nordelin_service.py):
an HTTP/1.1 handler that reads request bodies and writes XML or binary answers, and a runner
that serves a handler on 127.0.0.1 at the port given on the command line."""
import argparse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit
from xml.sax.saxutils import escape


def element(name, text):
    return '<%s>%s</%s>' % (name, escape(text), name)


class StubHandler(BaseHTTPRequestHandler):
    # HTTP/1.1 so the client's "Expect: 100-continue" gets its interim answer.
    protocol_version = 'HTTP/1.1'

    def route(self):
        """Path parts of the request, without the query."""
        return urlsplit(self.path).path.strip('/').split('/')

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def answer(self, status, data=b'', content_type='application/octet-stream'):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def answer_xml(self, xml):
        self.answer(200, ('<?xml version="1.0" encoding="utf-8"?>' + xml).encode('utf-8'),
                    'application/xml; charset=utf-8')

    def not_found(self):
        self.answer(404)


def serve(handler_class, description, add_arguments=None):
    parser = argparse.ArgumentParser(description=description)
    parser.add_argument('--port', type=int, required=True)
    if add_arguments:
        add_arguments(parser)
    args = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', args.port), handler_class)
    server.args = args
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
