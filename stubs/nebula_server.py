#!/usr/bin/env python3
"""Stands in for the Nebula storage server that NormeTix.Adapter's NebulaAdapter talks to.

    python3 stubs/nebula_server.py --port PORT

Routes (XML as NormeTix.Adapter/src/Models reads it), volumes held in memory:
  GET    /manage/volumes          <volumes><volume><volume-id>..</volume-id></volume>..</volumes>
  DELETE /manage/volume/{v}       drops the volume; 404 when absent
  GET    /volume/{v}              <atoms><atom><atom-id>..</atom-id></atom>..</atoms>; 404 when absent
  GET    /volume/{v}/{atom}       the atom's bytes; 404 when absent
  PUT    /volume/{v}/{atom}       stores the body (creating the volume); <response> status
  DELETE /volume/{v}/{atom}       drops the atom; 404 when absent
"""
import threading

from stub_http import StubHandler, element, serve

volumes = {}
lock = threading.Lock()


def status_xml(value):
    return '<response>%s%s</response>' % (element('status', 'ok'), element('value', value))


class NebulaHandler(StubHandler):
    def do_GET(self):
        parts = self.route()
        with lock:
            if parts == ['manage', 'volumes']:
                return self.answer_xml('<volumes>%s</volumes>' % ''.join(
                    '<volume>%s</volume>' % element('volume-id', v) for v in volumes))
            if len(parts) == 2 and parts[0] == 'volume' and parts[1] in volumes:
                return self.answer_xml('<atoms>%s</atoms>' % ''.join(
                    '<atom>%s</atom>' % element('atom-id', a) for a in volumes[parts[1]]))
            if len(parts) == 3 and parts[0] == 'volume' and parts[2] in volumes.get(parts[1], {}):
                return self.answer(200, volumes[parts[1]][parts[2]])
        self.not_found()

    def do_PUT(self):
        parts = self.route()
        data = self.body()
        if len(parts) != 3 or parts[0] != 'volume':
            return self.not_found()
        with lock:
            volumes.setdefault(parts[1], {})[parts[2]] = data
        self.answer_xml(status_xml(parts[2]))

    def do_DELETE(self):
        parts = self.route()
        with lock:
            if len(parts) == 3 and parts[:2] == ['manage', 'volume'] and parts[2] in volumes:
                del volumes[parts[2]]
                return self.answer_xml(status_xml(parts[2]))
            if len(parts) == 3 and parts[0] == 'volume' and parts[2] in volumes.get(parts[1], {}):
                del volumes[parts[1]][parts[2]]
                return self.answer_xml(status_xml(parts[2]))
        self.not_found()


if __name__ == '__main__':
    serve(NebulaHandler, 'Nebula storage server stand-in')
