#!/usr/bin/env python3
"""Stand-in for the cloud security service and for PDD's gateway (/api/router); it is neither.
Usage: PDD_CLIENT_SECRET=... python3 stubs/pdd_cloud.py PORT
Serves both on 127.0.0.1:PORT; the gateway's fixed host is reached through http_proxy pointed here.
Ciphers use a key made at each start: a SHA-256 keystream with an HMAC tag."""
import base64, hashlib, hmac, json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

KEY = os.urandom(32)
SECRET = os.environ.get('PDD_CLIENT_SECRET', '')
PHONE_FIELDS = ('receiver_mobile', 'receiver_telephone', 'KeyWordByPhone')
ADDRESS_FIELDS = ('receiver_province', 'receiver_city', 'receiver_district', 'receiver_address')
ORDER_INFO_FIELDS = ('receiver_name', 'receiver_phone', 'receiver_address', 'address', 'id_card_name',
                     'id_card_num', 'pay_no', 'tracking_number', 'card_info_list', 'inner_transaction_id')
REPORTS = []


def keystream(nonce, length):
    out = b''
    for counter in range(0, length, 32):
        out += hashlib.sha256(KEY + nonce + counter.to_bytes(8, 'big')).digest()
    return out[:length]


def encrypt(field, plain):
    marker = '$' if field in PHONE_FIELDS else '~' if field in ADDRESS_FIELDS else '#'
    nonce = os.urandom(16)
    data = plain.encode('utf-8')
    body = bytes(a ^ b for a, b in zip(data, keystream(nonce, len(data))))
    tag = hmac.new(KEY, nonce + body, hashlib.sha256).digest()[:16]
    return '%s%s%s%d%s' % (marker, base64.b64encode(nonce + tag + body).decode(), marker, int(time.time()), marker)


def is_cipher(value):
    return isinstance(value, str) and len(value) > 2 and value[0] == value[-1] and value[0] in '#$~'


def decrypt(value):
    try:
        raw = base64.b64decode(value.split(value[0])[1], validate=True)
    except (ValueError, IndexError):
        raw = b''
    nonce, tag, body = raw[:16], raw[16:32], raw[32:]
    if len(raw) < 32 or not hmac.compare_digest(tag, hmac.new(KEY, nonce + body, hashlib.sha256).digest()[:16]):
        raise ValueError('value does not decrypt: %s' % value)
    return bytes(a ^ b for a, b in zip(body, keystream(nonce, len(body)))).decode('utf-8')


def mask(field, plain):
    if field in PHONE_FIELDS and len(plain) > 7:
        return plain[:3] + '*' * (len(plain) - 7) + plain[-4:]
    return plain[:1] + '*' * (len(plain) - 1)


def search_index(plain):
    return hmac.new(KEY, b'index:' + plain.encode('utf-8'), hashlib.sha256).hexdigest()


def sensitive(field):
    return field.startswith('receiver_') or field in ('KeyWordByPhone', 'KeyWordByText')


def each_order(body, change):
    """Answers a CryptResponse with change(field, value) applied to the orders' fields."""
    if not (body.get('AccessToken') or '').strip():
        return {'code': '1', 'msg': 'AccessToken is blank'}
    try:
        orders = [{k: change(k, v) if isinstance(v, str) and v.strip() else v for k, v in order.items()}
                  for order in body.get('orderIds') or []]
    except ValueError as error:
        return {'code': '2', 'msg': str(error)}
    return {'code': '0', 'msg': 'success', 'orderSensitiveInfo': orders}


def plain(field, value):
    return decrypt(value) if is_cipher(value) else value


def calculate_index(field, value):
    return search_index(plain(field, value)) if field in ('KeyWordByPhone', 'KeyWordByText') else value


def waybill_type_report(body):
    if not body.get('order_sn_list'):
        return {'code': '1', 'msg': 'order_sn_list is empty'}
    REPORTS.append(body)
    print('waybill type %s reported for %s' % (body.get('waybill_type'), ', '.join(body['order_sn_list'])), flush=True)
    return {'code': '0', 'msg': 'success'}


def slb_decrypt(api_name, body):
    answer = {k: body.get(k) for k in ('request_id', 'page_table_id', 'mall_id', 'order_sn')}
    if api_name not in ORDER_INFO_FIELDS:
        return dict(answer, error_code='10000', error_msg='unknown field: %s' % api_name)
    try:
        return dict(answer, order_info={api_name: decrypt(body.get('EncrypeValue') or '')})
    except ValueError as error:
        return dict(answer, error_code='10001', error_msg=str(error))


def gateway(fields):
    def error(code, msg):
        return {'error_response': {'error_code': code, 'error_msg': msg}}
    signed = ''.join(k + v for k, v in sorted(fields.items()) if k != 'sign')
    if fields.get('sign') != hashlib.md5((SECRET + signed + SECRET).encode('utf-8')).hexdigest().upper():
        return error(10016, 'sign is missing or wrong')
    if fields.get('type') != 'pdd.open.decrypt.batch':
        return error(10001, 'unknown type: %s' % fields.get('type'))
    try:
        items = [dict(item, decrypted_data=decrypt(item['encrypted_data'])) for item in json.loads(fields['data_list'])]
    except (ValueError, KeyError, TypeError) as failure:
        return error(10000, 'data_list: %s' % failure)
    return {'open_decrypt_batch_response': {'data_decrypt_list': items}}


def relay(fields):
    if urlsplit(fields.get('url', '')).path != '/api/router':
        return {'code': '1', 'msg': 'no such url: %s' % fields.get('url')}
    return gateway(dict(parse_qsl(fields.get('data', ''), keep_blank_values=True)))


ROUTES = {
    '/api/kingshop/EncryptValue': lambda b: each_order(b, lambda k, v: encrypt(k, v) if sensitive(k) else v),
    '/api/kingshop/DecryptValue': lambda b: each_order(b, plain),
    '/api/kingshop/DMaskBatch': lambda b: each_order(b, lambda k, v: mask(k, plain(k, v)) if sensitive(k) else plain(k, v)),
    '/api/kingshop/CalculateStringIndex': lambda b: each_order(b, calculate_index),
    '/api/kingshop/WaybillTypeReport': waybill_type_report,
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        path = urlsplit(self.path).path
        print('%s pati=%s page=%s' % (path, self.headers.get('X-PDD-Pati'), self.headers.get('X-PDD-PageCode')), flush=True)
        text = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        if path in ROUTES:
            answer = ROUTES[path](json.loads(text))
        elif path.startswith('/pdd/control/decrypt/v1/'):
            answer = slb_decrypt(path.rsplit('/', 1)[1], json.loads(text))
        elif path == '/api/router':
            answer = gateway(dict(parse_qsl(text, keep_blank_values=True)))
        elif path == '/api/kingshop/GetResponseString':
            answer = relay(dict(parse_qsl(text, keep_blank_values=True)))
        else:
            self.send_error(404)
            return
        data = json.dumps(answer, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
