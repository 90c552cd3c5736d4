#!/usr/bin/env python3
"""Stand-in for the update web service (UpdaterWS.UpdaterService) and its download host.

SOAP 1.1 on 127.0.0.1:PORT for the files in ROOT/<application GUID>/release/ and its sub-folders
(staging/ when the updater asks for the staging set): GetUpdaterAssembliesExt lists them,
GetAssemblyVersionUrl gives the URL where this server sends one gzip-compressed. A request in
absolute form is served too, so the server also stands in for a proxy; with --proxy-auth such a
request needs those credentials.
Each request is logged on stderr.
Usage: updater_service.py ROOT PORT [--register NAME ...] [--delay SECONDS] [--proxy-auth USER:PASSWORD]
"""
import argparse, base64, gzip, hashlib, os, time, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse
from xml.sax.saxutils import escape

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
ENVELOPE = '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%%s</soap:Body></soap:Envelope>' % SOAP
versions = {}  # assembly version GUID -> file, as the lists were answered


def assemblies(application, staging):
    folder = os.path.join(args.root, application, "staging" if staging else "release")
    if not os.path.isdir(folder):
        raise LookupError("Unknown application %s" % application)
    items = ""
    for root, _, names in sorted(os.walk(folder)):  # a sub-folder's files go to that sub-folder of %TargetDir%
        for name in sorted(names):
            path = os.path.join(root, name)
            with open(path, "rb") as f:
                digest = hashlib.md5(f.read()).digest()
            version = str(uuid.UUID(bytes=hashlib.md5(path.encode() + digest).digest()))
            versions[version] = path
            items += ("<UpdaterAssembly><FileName>%s</FileName><Location>%%TargetDir%%%s</Location><Hash>%s</Hash>"
                      "<AssemblyVersionGuid>%s</AssemblyVersionGuid><Register>%s</Register></UpdaterAssembly>"
                      % (escape(name), escape(root[len(folder):]), base64.b64encode(digest).decode(), version,
                         str(name in args.register).lower()))
    return items


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body, headers=(("Content-Type", "text/xml; charset=utf-8"),)):
        self.send_response(code)
        for header in headers:
            self.send_header(*header)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def refused(self):
        if args.proxy_auth is None or not self.path.startswith("http"):
            return False
        if self.headers.get("Proxy-Authorization") == "Basic " + base64.b64encode(args.proxy_auth.encode()).decode():
            return False
        self.close_connection = True
        self.send(407, b"", [("Proxy-Authenticate", 'Basic realm="proxy"')])
        return True

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        if self.refused():
            return
        call = ET.fromstring(body).find("{%s}Body" % SOAP)[0]
        namespace, method = call.tag[1:].split("}")
        values = {child.tag.split("}")[1]: child.text for child in call}
        try:
            if method == "GetUpdaterAssembliesExt":
                result = assemblies(values["applicationGUID"], values["staging"] == "true")
            elif method == "GetAssemblyVersionUrl" and values["assemblyVersionGuid"] in versions:
                result = escape("http://%s/download/%s" % (self.headers["Host"], values["assemblyVersionGuid"]))
            else:
                raise LookupError("Unknown %s %s" % (method, values))
        except LookupError as e:
            fault = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>%s</faultstring></soap:Fault>" % escape(str(e))
            return self.send(500, (ENVELOPE % fault).encode())
        answer = '<{0}Response xmlns="{1}"><{0}Result>{2}</{0}Result></{0}Response>'.format(method, namespace, result)
        self.send(200, (ENVELOPE % answer).encode())

    def do_GET(self):
        if self.refused():
            return
        time.sleep(args.delay)
        version = urlparse(self.path).path.rsplit("/", 1)[-1]
        if version not in versions:
            return self.send(404, b"")
        with open(versions[version], "rb") as f:
            self.send(200, gzip.compress(f.read()), [("Content-Type", "application/x-gzip")])


parser = argparse.ArgumentParser()
parser.add_argument("root")
parser.add_argument("port", type=int)
parser.add_argument("--register", nargs="*", default=[])
parser.add_argument("--delay", type=float, default=0, help="seconds before each download is sent")
parser.add_argument("--proxy-auth")
args = parser.parse_args()
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
