#!/usr/bin/env python3
# Stand-in for the one OpenAI Responses API call the program makes (OnlineRecognizer.ReadAsync,
# "İnternetle iyileştir"). Usage: server.py PORT [KEY]; it listens on 127.0.0.1:PORT.
# POST /v1/responses answers 401 without a Bearer key (or with one other than KEY, when KEY is
# given). Otherwise it reads the PNG sent as input_image with tesseract (Turkish) and answers a
# completed response whose output_text is the JSON the program's schema asks for: a title from the
# first line read, a subject from the sent list (by its name or a keyword in the text, else Diğer),
# review notes, and the text as text blocks. Figures are not separated.
import base64, json, re, subprocess, sys, tempfile, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

KEYWORDS = {
    'Matematik': ['denklem', 'fonksiyon', 'polinom', 'türev', 'integral', 'olasılık', 'kaçtır'],
    'Geometri': ['üçgen', 'açı', 'çember', 'dikdörtgen', 'kenar', 'alan'],
    'Türkçe': ['paragraf', 'cümle', 'sözcük', 'anlam', 'yazım'],
    'Fizik': ['kuvvet', 'ivme', 'hız', 'enerji', 'akım', 'kütle'],
    'Kimya': ['mol', 'atom', 'molekül', 'tepkime', 'çözelti', 'asit'],
    'Biyoloji': ['hücre', 'dna', 'mitoz', 'mayoz', 'enzim', 'protein', 'kalıtım'],
    'Tarih': ['osmanlı', 'antlaşma', 'savaş', 'cumhuriyet', 'inkılap'],
    'Coğrafya': ['iklim', 'enlem', 'nüfus', 'harita', 'akarsu'],
    'İngilizce': ['which', 'following', 'sentence', 'complete'],
}

def lower(text):
    return text.replace('I', 'ı').replace('İ', 'i').lower()

def subject(text, groups):
    words = set(re.findall(r'\w+', lower(text)))
    for group in groups:
        if lower(group) in lower(text) or any(k in words for k in KEYWORDS.get(group, [])):
            return group
    return 'Diğer'

def answer(request):
    content = request['input'][0]['content']
    prompt = next(p['text'] for p in content if p['type'] == 'input_text')
    groups, _ = json.JSONDecoder().raw_decode(prompt.split('Ders grupları (veri): ', 1)[1])
    image = next(p['image_url'] for p in content if p['type'] == 'input_image')
    with tempfile.NamedTemporaryFile(suffix='.png') as f:
        f.write(base64.b64decode(image.split(',', 1)[1]))
        f.flush()
        text = subprocess.run(['tesseract', f.name, 'stdout', '-l', 'tur'], capture_output=True, check=True, text=True).stdout
    paragraphs = [p.strip() for p in re.split(r'\n\s*\n', text) if p.strip()]
    lines = text.split('\n')
    first = next((l.strip() for l in lines if l.strip()), '')
    result = {
        'title': re.sub(r'^\d{1,3}\s*[.)]\s*', '', first)[:60],
        'subject': subject(text, groups),
        'review_notes': ['Metin yerel OCR ile okundu; formülleri ve şıkları kontrol edin.', 'Şekiller ayrılmadı; gerekiyorsa Şekil ekle ile seçin.'],
        'blocks': [{'kind': 'text', 'text': p, 'x': 0, 'y': 0, 'width': 0, 'height': 0, 'width_percent': 100} for p in paragraphs],
    }
    return {'id': 'resp_' + uuid.uuid4().hex, 'object': 'response', 'status': 'completed', 'model': request['model'],
            'output': [{'type': 'message', 'role': 'assistant', 'content': [{'type': 'output_text', 'text': json.dumps(result, ensure_ascii=False)}]}]}

class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != '/v1/responses':
            return self.reply(404, {'error': {'message': 'Not found', 'type': 'invalid_request_error', 'code': None}})
        auth = self.headers.get('Authorization', '')
        key = auth[7:] if auth.startswith('Bearer ') else ''
        if not key or (len(sys.argv) > 2 and key != sys.argv[2]):
            return self.reply(401, {'error': {'message': 'Incorrect API key provided.', 'type': 'invalid_request_error', 'code': 'invalid_api_key'}})
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        try:
            self.reply(200, answer(json.loads(body)))
        except Exception as error:
            self.reply(400, {'error': {'message': str(error), 'type': 'invalid_request_error', 'code': None}})

HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
