#!/usr/bin/env python3
"""Stands in for the Nordelin service (CoreSettings NordelinServiceURI): the storage routes that
NordelinServer.Adapter calls, and the version information NordelinAppVersionProvider reads.

    python3 stubs/nordelin_service.py --port PORT --access-id ID --secret SECRET \
        --version 2.0.0.0 --filename NordelinSetup.msi --installer-file PATH

Storage routes check RestClient's AuthHMAC signature against ID and SECRET (403 when it does
not match); atoms are held in memory:
  GET  /storage/describe/volumes.xml        <volumes><volume>..</volume>..</volumes>
  GET  /storage/describe/{v}.xml            <atoms><atom><atom-id>..</atom-id></atom>..</atoms>; 404 when absent
  GET  /storage/read/{v}/{atom}.xml         the atom's bytes; 404 when absent
  POST /storage/write/{v}/{atom}.xml        stores the body (creating the volume); <response> status
Version routes (unsigned):
  GET  /version/{appId}.xml                 <AppVersionInfo> with VERSION, FILENAME and the URL below
  GET  /download/{FILENAME}                 the bytes of the installer file
"""
import base64
import hashlib
import hmac
import threading

from stub_http import StubHandler, element, serve

volumes = {}
lock = threading.Lock()


def strip_xml(name):
    return name[:-4] if name.endswith('.xml') else None


class NordelinHandler(StubHandler):
    def signed(self, data):
        """True when Authorization is "AuthHMAC id:sig" for the started id and secret, signed as
        RestClient.CreateAuthHMACHeader signs, and Content-MD5 matches the body."""
        args = self.server.args
        content_md5 = self.headers.get('Content-MD5', '')
        if content_md5 != (base64.b64encode(hashlib.md5(data).digest()).decode() if data else ''):
            return False
        scheme, _, credential = self.headers.get('Authorization', '').partition(' ')
        access_id, _, signature = credential.partition(':')
        to_sign = '\n'.join([self.command, self.headers.get('Content-Type', ''), content_md5,
                             access_id, self.path.split('?')[0]])
        expected = base64.b64encode(hmac.new(args.secret.encode(), to_sign.encode(), hashlib.sha1).digest())
        return (scheme == 'AuthHMAC' and access_id == args.access_id
                and hmac.compare_digest(signature.encode(), expected))

    def do_GET(self):
        parts = self.route()
        if parts[0] == 'storage':
            return self.storage(parts[1:], b'')
        args = self.server.args
        if len(parts) == 2 and parts[0] == 'version' and strip_xml(parts[1]):
            url = 'http://127.0.0.1:%d/download/%s' % (self.server.server_address[1], args.filename)
            return self.answer_xml('<AppVersionInfo>%s%s%s</AppVersionInfo>' % (
                element('AppVersion', args.version), element('Filename', args.filename),
                element('DownloadUrl', url)))
        if parts == ['download', args.filename]:
            with open(args.installer_file, 'rb') as f:
                return self.answer(200, f.read())
        self.not_found()

    def do_POST(self):
        parts = self.route()
        data = self.body()
        if parts[0] != 'storage':
            return self.not_found()
        self.storage(parts[1:], data)

    def storage(self, parts, data):
        if not self.signed(data):
            return self.answer(403)
        with lock:
            if self.command == 'GET' and parts == ['describe', 'volumes.xml']:
                return self.answer_xml('<volumes>%s</volumes>' % ''.join(
                    element('volume', v) for v in volumes))
            if self.command == 'GET' and len(parts) == 2 and parts[0] == 'describe' \
                    and strip_xml(parts[1]) in volumes:
                return self.answer_xml('<atoms>%s</atoms>' % ''.join(
                    '<atom>%s</atom>' % element('atom-id', a) for a in volumes[strip_xml(parts[1])]))
            if len(parts) == 3 and strip_xml(parts[2]):
                volume, atom = parts[1], strip_xml(parts[2])
                if self.command == 'POST' and parts[0] == 'write':
                    volumes.setdefault(volume, {})[atom] = data
                    return self.answer_xml('<response>%s</response>' % element('status', 'ok'))
                if self.command == 'GET' and parts[0] == 'read' and atom in volumes.get(volume, {}):
                    return self.answer(200, volumes[volume][atom])
        self.not_found()


def add_arguments(parser):
    for name in ('--access-id', '--secret', '--version', '--filename', '--installer-file'):
        parser.add_argument(name, required=True)


if __name__ == '__main__':
    serve(NordelinHandler, 'Nordelin service stand-in', add_arguments)
