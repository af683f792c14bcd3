#!/usr/bin/env python3
"""Stand-in for the vendor's cloud API (user lookup, settings and the digital-audit service).

A small working replacement, bound to 127.0.0.1, that knows only what its command line gives:
customers (--customer KEY:APIKEY), users (--user EMAIL=USERNAME) and the settings version
(--version). Every request is signed: Authorization is the SHA-512 hex of Customer-Key +
Timestamp + that customer's API key. Each audit record it stores is printed as one JSON line on
stdout.

    python3 stubs/cloud_stub.py PORT --customer KEY:APIKEY --user EMAIL=USERNAME --version 5.3.0
"""
import argparse
import hashlib
import json
import re
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

AUDIT_SECTIONS = {'install': ('install',), 'config': ('config', 'device')}
LATEST = re.compile(r'/api/v1/audit/mfa/device/([^/]+)/([^/]+)/latest$')


class CloudState:
    """Customers, users, the settings version, and the audits received so far."""

    def __init__(self, customers, users, version):
        self.customers = customers
        self.users = users
        self.version = version
        self.stored = set()
        self.latest = {}
        self.lock = threading.Lock()

    def store(self, customer, records):
        """Stores each record once per auditUUID and returns the logIds of this batch."""
        log_ids = []
        with self.lock:
            for record in records:
                log_id = str(uuid.uuid4())
                log_ids.append(log_id)
                if record['auditUUID'] in self.stored:
                    continue
                self.stored.add(record['auditUUID'])
                for name in ('install', 'config', 'device'):
                    section = record.get(name)
                    if isinstance(section, dict) and section.get('deviceId'):
                        state = self.latest.setdefault((customer, section['deviceId']), {})
                        state[name] = section
                        state['audit'] = dict(record['audit'], logId=log_id)
                print(json.dumps(record), flush=True)
        return log_ids


def defect(record, customer, sections):
    """Returns why a record can't be stored, or None."""
    if not isinstance(record, dict) or not record.get('auditUUID'):
        return 'auditUUID is missing'
    audit = record.get('audit')
    if not isinstance(audit, dict) or audit.get('customerId') != customer:
        return 'audit.customerId does not match Customer-Key'
    for name in sections:
        section = record.get(name)
        if not isinstance(section, dict) or not section.get('deviceId'):
            return '%s section with a deviceId is missing' % name
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def signed_customer(self):
        """Returns the Customer-Key when the signature holds, else None."""
        customer = self.headers.get('Customer-Key', '')
        api_key = self.server.state.customers.get(customer)
        if api_key is None:
            return None
        expected = hashlib.sha512((customer + self.headers.get('Timestamp', '') + api_key).encode()).hexdigest()
        return customer if self.headers.get('Authorization', '').lower() == expected else None

    def read_json(self):
        length = int(self.headers.get('Content-Length') or 0)
        try:
            return json.loads(self.rfile.read(length) or b'null')
        except ValueError:
            return None

    def do_GET(self):
        path = urlsplit(self.path).path
        customer = self.signed_customer()
        latest = LATEST.search(path)
        if not (path.endswith('/api/settings') or latest):
            return self.reply(404, {'message': 'not found'})
        if customer is None:
            return self.reply(401, {'success': False, 'message': 'invalid signature'})
        if latest is None:
            data = {} if self.server.state.version is None else {'version': self.server.state.version}
            return self.reply(200, {'data': data})
        key = (unquote(latest.group(1)), unquote(latest.group(2)))
        with self.server.state.lock:
            state = self.server.state.latest.get(key) if key[0] == customer else None
            if state is None:
                return self.reply(404, {'message': 'no audit for this device'})
            body = {name: state.get(name) for name in ('audit', 'install', 'config', 'device')}
        self.reply(200, body)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.read_json()
        customer = self.signed_customer()
        if path.endswith('/api/admin/users/get'):
            if customer is None:
                return self.reply(401, {'status': 'FAILED', 'message': 'invalid signature'})
            wanted = str((body or {}).get('username', '')).lower()
            for email, username in self.server.state.users:
                if wanted in (email.lower(), username.lower()):
                    return self.reply(200, {'status': 'SUCCESS', 'username': username})
            return self.reply(200, {'status': 'FAILED', 'message': 'user not found'})
        endpoint = path.rsplit('/', 1)[-1]
        if endpoint not in AUDIT_SECTIONS or '/services/digital-audit/api/v1/audit/mfa/agent/' not in path:
            return self.reply(404, {'message': 'not found'})
        if customer is None:
            return self.reply(401, {'success': False, 'message': 'invalid signature'})
        records = (body or {}).get('data') if isinstance(body, dict) else None
        if not isinstance(records, list):
            return self.reply(400, {'success': False, 'message': 'body must be {"data":[records]}'})
        details = {}
        for index, record in enumerate(records):
            reason = defect(record, customer, AUDIT_SECTIONS[endpoint])
            if reason:
                key = record.get('auditUUID') if isinstance(record, dict) else None
                details[key or 'record %d' % index] = reason
        if details:
            return self.reply(200, {'success': False, 'message': 'defected audits', 'data': {
                'defectedAuditUUIDList': list(details), 'defectDetails': details}})
        log_ids = self.server.state.store(customer, records)
        self.reply(200, {'success': True, 'message': '%d audit(s) stored' % len(records), 'data': {'logIds': log_ids}})

    def log_message(self, fmt, *args):
        sys.stderr.write('%s\n' % (fmt % args))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('port', type=int)
    parser.add_argument('--customer', action='append', default=[], help='KEY:APIKEY')
    parser.add_argument('--user', action='append', default=[], help='EMAIL=USERNAME')
    parser.add_argument('--version', help='settings version reported, e.g. 5.3.0')
    args = parser.parse_args()
    customers = dict(c.split(':', 1) for c in args.customer)
    users = [tuple(u.split('=', 1)) for u in args.user]
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.state = CloudState(customers, users, args.version)
    sys.stderr.write('cloud stand-in listening on 127.0.0.1:%d\n' % args.port)
    server.serve_forever()


if __name__ == '__main__':
    main()
