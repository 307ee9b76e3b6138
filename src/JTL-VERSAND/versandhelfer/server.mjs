import { createServer } from 'node:http';

const dashboard = `<!doctype html>
<html lang="de">
<meta charset="utf-8">
<title>JTL Versand</title>
<h1>Versandetikett erstellen</h1>
<form method="get" action="/api/label" target="_blank">
<p><label>Name <input name="name"></label></p>
<p><label>Straße <input name="street"></label></p>
<p><label>PLZ <input name="postcode"></label></p>
<p><label>Ort <input name="town"></label></p>
<button>Etikett erstellen</button>
</form>
</html>
`;

function label(lines) {
  const text = lines.map((line, i) => `BT /F1 ${i ? 14 : 20} Tf 30 ${380 - i * 30} Td (${line.replace(/[()\\]/g, '\\$&')}) Tj ET`).join('\n');
  const objects = [
    '<< /Type /Catalog /Pages 2 0 R >>',
    '<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
    '<< /Type /Page /Parent 2 0 R /MediaBox [0 0 298 420] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>',
    '<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>',
    `<< /Length ${text.length} >>\nstream\n${text}\nendstream`,
  ];
  let pdf = '%PDF-1.4\n';
  const offsets = objects.map((object, i) => {
    const offset = pdf.length;
    pdf += `${i + 1} 0 obj\n${object}\nendobj\n`;
    return `${String(offset).padStart(10, '0')} 00000 n \n`;
  });
  pdf += `xref\n0 ${objects.length + 1}\n0000000000 65535 f \n${offsets.join('')}` +
    `trailer\n<< /Size ${objects.length + 1} /Root 1 0 R >>\nstartxref\n${pdf.length}\n%%EOF\n`;
  return Buffer.from(pdf, 'latin1');
}

const server = createServer((request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  const field = (name) => url.searchParams.get(name) || '';
  if (url.pathname === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(dashboard);
  } else if (url.pathname === '/api/label' && field('name')) {
    response.writeHead(200, { 'Content-Type': 'application/pdf' });
    response.end(label(['Versandetikett', '', field('name'), field('street'), `${field('postcode')} ${field('town')}`]));
  } else if (url.pathname === '/api/label') {
    response.writeHead(400, { 'Content-Type': 'text/plain; charset=utf-8' });
    response.end('Bitte gib den Namen des Empfängers ein.');
  } else {
    response.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    response.end('Nicht gefunden.');
  }
});

server.listen(0, '127.0.0.1', () => console.log(`JTL Versand: http://127.0.0.1:${server.address().port}/`));
if (process.argv.includes('--desktop')) process.stdin.on('end', () => process.exit()).resume();
