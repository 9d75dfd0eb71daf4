#!/usr/bin/env python3
"""Stand-in for the outside servers the engine talks to, none of which can be reached here:
GitHub (api.github.com, github.com, objects.githubusercontent.com, raw.githubusercontent.com; the
Scoop buckets and microsoft/winget-pkgs are GitHub repositories), SourceForge (sourceforge.net,
downloads.sourceforge.net, {mirror}.dl.sourceforge.net; PortableApps is its project "portableapps"),
Chocolatey (community.chocolatey.org, packages.chocolatey.org), FileHorse (www.filehorse.com) and
vendor websites. Every answer is computed from the data folder stubs/upstream/ (see its README.md).

    python3 stubs/upstream.py [--port 8931] [--block HOST[/PATH]]... [--rate-limit N] [--quiet] [--exit-on-eof]

It listens on 127.0.0.1 only (--port 0 = a free port) and prints "upstream: http://127.0.0.1:PORT";
with --exit-on-eof it stops when its standard input closes (so a test's server ends with the test run).
A request for https://HOST/PATH?Q arrives as GET http://127.0.0.1:PORT/HOST/PATH?Q; the header
"X-Forwarded-Proto: http" marks a logical http:// URL. Location headers are logical URLs again.
Unknown hosts and https to an http-only host close the connection unanswered (as a failed connect).
GET and HEAD; Range (206/416), ETag with If-None-Match (304), Content-Disposition on downloads.
"""
import base64, fnmatch, hashlib, io, json, os, re, shutil, subprocess, sys, tempfile, threading, time, zipfile
from datetime import datetime, timezone
from email.utils import format_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit
from xml.etree import ElementTree
from xml.sax.saxutils import escape

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'upstream')
with open(os.path.join(DATA, 'hosts.json'), encoding='utf-8') as _f:
    HOSTS = json.load(_f)
BLOCK = list(HOSTS['block'])
SLOW = HOSTS.get('slow', {})  # logical host/path prefix -> bytes per second: a slow mirror
RATE = {'limit': HOSTS['githubRateLimit'], 'used': {}, 'reset': time.time() + 3600}
ARCHIVE = ('.zip', '.7z', '.exe', '.nupkg')  # a folder named *.exe: a 7z self-extractor (.paf.exe, setup.exe)
STAMP = 1704067200  # 2024-01-01: every built archive entry gets this time, so sizes stay the same
TYPES = {'.zip': 'application/zip', '.7z': 'application/x-7z-compressed', '.exe': 'application/octet-stream',
         '.msi': 'application/x-msi', '.nupkg': 'application/octet-stream', '.json': 'application/json',
         '.html': 'text/html; charset=utf-8', '.yaml': 'text/plain; charset=utf-8', '.txt': 'text/plain; charset=utf-8',
         '.gz': 'application/gzip', '.xml': 'application/xml'}
META = ('release.json', 'project.json', 'package.json', 'repo.json')  # metadata beside served entries
PRE = re.compile(r'(?<![a-z])(preview|alpha|beta|rc|dev|pre|nightly)(?![a-z])', re.I)


# ---- data helpers -------------------------------------------------------------------------------

def load(path, default=None):
    try:
        with open(path, encoding='utf-8') as f:
            return json.load(f)
    except OSError:
        return default


def child(base, rel):
    """The data path of rel under base, or None (no such entry, or rel leaves base)."""
    parts = [p for p in rel.split('/') if p]
    if any(p in ('.', '..') or p.startswith('.') for p in parts) or (parts and parts[-1] in META):
        return None
    path = os.path.join(base, *parts)
    return path if os.path.exists(path) else None


def lookup(base, *names):
    """Case-insensitive path under base (GitHub owners/repos, package ids)."""
    path = base
    for name in names:
        found = [e for e in (os.listdir(path) if os.path.isdir(path) else []) if e.lower() == name.lower()]
        if not found:
            return None
        path = os.path.join(path, found[0])
    return path


def is_archive(path):
    return os.path.isdir(path) and path.lower().endswith(ARCHIVE)


def entries(path):
    """Children of a folder that are served as files or folders (hidden names and metadata left out)."""
    return sorted(e for e in os.listdir(path) if not e.startswith('.') and e not in META)


def walk(path, prefix=''):
    """(relative name, data path) of every file in a folder; archive-named folders count as files."""
    for name in entries(path):
        full = os.path.join(path, name)
        if os.path.isdir(full) and not is_archive(full):
            yield from walk(full, prefix + name + '/')
        else:
            yield prefix + name, full


def version_of(name):
    m = re.search(r'\d+(?:\.\d+)+', name)
    return m.group(0) if m else ''


def prerelease(name):
    return bool(PRE.search(re.sub(r'(?i)\.[a-z0-9]+$', '', name)))


def version_key(name):
    v = version_of(name)
    return (tuple(int(x) for x in v.split('.')) if v else (), not prerelease(name), name)


def newest(names):
    stable = [n for n in names if version_of(n) and not prerelease(n)]
    return max(stable, key=version_key) if stable else None


def human(size):
    return '%d bytes' % size if size < 1024 else '%.1f kB' % (size / 1024.0)


_built, _lock = {}, threading.RLock()


def content(path, kind=None):
    """Bytes of a data entry: a file as it is; a folder is packed into a zip (.zip, .nupkg) or 7z
    (.7z, .exe: a self-extracting installer 7-Zip opens) archive, or with 7z when it holds a .password file."""
    with _lock:
        if (path, kind) not in _built:
            _built[(path, kind)] = pack(path, kind) if os.path.isdir(path) else open(path, 'rb').read()
        return _built[(path, kind)]


def pack(path, kind):
    kind = kind or ('7z' if path.lower().endswith(('.7z', '.exe')) else 'zip')
    secret = os.path.join(path, '.password')
    password = open(secret, encoding='utf-8').read().strip() if os.path.exists(secret) else ''
    if kind == 'zip' and not password:
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
            for rel, full in walk(path):
                z.writestr(zipfile.ZipInfo(rel, time.gmtime(STAMP)[:6]), content(full), zipfile.ZIP_DEFLATED)
        return buf.getvalue()
    if not shutil.which('7z'):
        raise OSError('7z is not installed (Debian package p7zip-full)')
    with tempfile.TemporaryDirectory() as tmp:
        src = os.path.join(tmp, 'src')
        os.makedirs(src)
        for rel, full in walk(path):
            target = os.path.join(src, *rel.split('/'))
            os.makedirs(os.path.dirname(target), exist_ok=True)
            with open(target, 'wb') as f:
                f.write(content(full))
        for root, dirs, files in os.walk(src):
            for name in dirs + files:
                os.utime(os.path.join(root, name), (STAMP, STAMP))
        out = os.path.join(tmp, 'out.' + kind)
        cmd = ['7z', 'a', '-t' + kind, '-bd', '-y', out, '*']
        if password:
            cmd[4:4] = ['-p' + password] + (['-mhe=on'] if kind == '7z' else [])
        subprocess.run(cmd, cwd=src, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        with open(out, 'rb') as f:
            return f.read()


# ---- responses ----------------------------------------------------------------------------------

def page(body, status=200, title=''):
    text = '<!DOCTYPE html>\n<html><head><meta charset="utf-8"><title>%s</title></head>\n<body>\n%s\n</body></html>\n' % (escape(title), body)
    return status, {'Content-Type': TYPES['.html']}, text.encode('utf-8')


def as_json(value, status=200, headers=None):
    h = {'Content-Type': 'application/json; charset=utf-8'}
    h.update(headers or {})
    return status, h, json.dumps(value, indent=2).encode('utf-8')


def moved(url, status=302):
    return status, {'Location': url, 'Content-Type': TYPES['.html']}, b''


def served(name, data, attachment=False, ctype=None):
    ext = '.paf.exe' if name.lower().endswith('.paf.exe') else os.path.splitext(name)[1].lower()
    h = {'Content-Type': ctype or TYPES.get(ext, 'application/octet-stream')}
    if attachment:
        h['Content-Disposition'] = 'attachment; filename="%s"' % name
    return 200, h, data


def missing(host):
    if host == 'api.github.com':
        return as_json({'message': 'Not Found', 'documentation_url': 'https://docs.github.com/rest'}, 404)
    return page('<h1>404 Not Found</h1>', 404, 'Not Found')


def refused(host):
    if host == 'api.github.com':
        return as_json({'message': 'API rate limit exceeded for 127.0.0.1.', 'documentation_url':
                        'https://docs.github.com/rest/overview/resources-in-the-rest-api#rate-limiting'}, 403,
                       {'X-RateLimit-Limit': str(RATE['limit']), 'X-RateLimit-Remaining': '0'})
    return page('<h1>403 Forbidden</h1><p>Access denied: automated requests are not allowed.</p>', 403, 'Forbidden')


def fetch(url, hops=10):
    """A logical URL's bytes, got from this server itself (for the hashes that manifests publish)."""
    for _ in range(hops):
        s = urlsplit(url)
        r = route('GET', s.scheme, s.hostname or '', unquote(s.path or '/'), s.query, {})
        if r is None or r[0] not in (200, 301, 302, 303, 307, 308):
            raise OSError('cannot fetch ' + url)
        if r[0] == 200:
            return r[2]
        url = r[1]['Location']
    raise OSError('too many redirects: ' + url)


def fill_hashes(name, data):
    """Manifests in the data say "auto" where a published hash belongs; fill in the real SHA-256."""
    if name.endswith('.json') and b'"auto"' in data:
        def walk_json(node):
            if isinstance(node, dict):
                if node.get('hash') == 'auto' and isinstance(node.get('url'), str):
                    node['hash'] = hashlib.sha256(fetch(node['url'].split('#')[0])).hexdigest()
                for v in node.values():
                    walk_json(v)
            elif isinstance(node, list):
                for v in node:
                    walk_json(v)
        doc = json.loads(data.decode('utf-8'))
        walk_json(doc)
        return (json.dumps(doc, indent=4) + '\n').encode('utf-8')
    if name.endswith('.yaml') and b'InstallerSha256: auto' in data:
        out, url = [], ''
        for line in data.decode('utf-8').splitlines():
            m = re.match(r'\s*-?\s*InstallerUrl:\s*(\S+)', line)
            url = m.group(1) if m else url
            if line.strip() == 'InstallerSha256: auto':
                line = line.replace('auto', hashlib.sha256(fetch(url)).hexdigest().upper())
            out.append(line)
        return ('\n'.join(out) + '\n').encode('utf-8')
    return data


# ---- GitHub -------------------------------------------------------------------------------------

GH = os.path.join(DATA, 'github')


def repo_path(owner, repo):
    return lookup(GH, owner, repo)


def repo_name(path):
    return '/'.join(path.split(os.sep)[-2:])


def repo_info(path):
    info = load(os.path.join(path, 'repo.json'), {})
    full = repo_name(path)
    return {'id': int(hashlib.sha1(full.encode()).hexdigest()[:7], 16), 'full_name': full, 'name': full.split('/')[1],
            'owner': {'login': full.split('/')[0]}, 'description': info.get('description', ''),
            'html_url': 'https://github.com/' + full, 'stargazers_count': info.get('stars', 0),
            'fork': info.get('fork', False), 'archived': info.get('archived', False),
            'pushed_at': info.get('pushed_at', '2024-01-01T00:00:00Z'),
            'default_branch': info.get('default_branch', 'master')}


def releases(path):
    full, out = repo_name(path), []
    base = os.path.join(path, 'releases')
    for tag in entries(base) if os.path.isdir(base) else []:
        folder = os.path.join(base, tag)
        meta = load(os.path.join(folder, 'release.json'), {})
        assets = []
        for name in entries(folder):
            data = content(os.path.join(folder, name))
            assets.append({'id': int(hashlib.sha1((full + tag + name).encode()).hexdigest()[:8], 16), 'name': name,
                           'size': len(data), 'content_type': served(name, b'')[1]['Content-Type'],
                           'updated_at': meta.get('published_at'), 'download_count': 0,
                           'browser_download_url': 'https://github.com/%s/releases/download/%s/%s' % (full, quote(tag), quote(name))})
        out.append({'id': int(hashlib.sha1((full + tag).encode()).hexdigest()[:7], 16), 'tag_name': tag,
                    'name': meta.get('name', tag), 'body': meta.get('body', ''), 'draft': meta.get('draft', False),
                    'prerelease': meta.get('prerelease', False), 'published_at': meta.get('published_at'),
                    'created_at': meta.get('published_at'), 'assets': assets,
                    'html_url': 'https://github.com/%s/releases/tag/%s' % (full, quote(tag))})
    return sorted(out, key=lambda r: r['published_at'] or '', reverse=True)


def repo_file(path, rel):
    """A file of the repository tree (tree/ in the data), with "auto" hashes filled in."""
    full = child(os.path.join(path, 'tree'), rel)
    return fill_hashes(rel, content(full)) if full and os.path.isfile(full) else None


def git_sha(kind, data):
    return hashlib.sha1(b'%s %d\0' % (kind, len(data)) + data).hexdigest()


def tree_sha(path, rel):
    return git_sha(b'tree', (repo_name(path) + ':' + rel).encode())


def tree_items(path, rel, recursive):
    base = child(os.path.join(path, 'tree'), rel) if rel else os.path.join(path, 'tree')
    for name in entries(base):
        sub = (rel + '/' if rel else '') + name
        if os.path.isdir(os.path.join(base, name)):
            yield {'path': sub, 'mode': '040000', 'type': 'tree', 'sha': tree_sha(path, sub)}
            if recursive:
                yield from tree_items(path, sub, True)
        else:
            data = repo_file(path, sub)
            yield {'path': sub, 'mode': '100644', 'type': 'blob', 'sha': git_sha(b'blob', data), 'size': len(data)}


def content_item(path, rel, ref):
    full, name = repo_name(path), rel.rsplit('/', 1)[-1]
    item = {'name': name, 'path': rel, 'html_url': 'https://github.com/%s/blob/%s/%s' % (full, ref, rel)}
    if os.path.isdir(child(os.path.join(path, 'tree'), rel)):
        item.update(type='dir', sha=tree_sha(path, rel), size=0, download_url=None)
    else:
        data = repo_file(path, rel)
        item.update(type='file', sha=git_sha(b'blob', data), size=len(data),
                    download_url='https://raw.githubusercontent.com/%s/%s/%s' % (full, ref, quote(rel)))
    return item


def api_github(method, path, q, headers):
    auth = re.match(r'(?i)(?:token|bearer)\s+(\S+)', headers.get('Authorization', ''))
    who = HOSTS['githubTokens'].get(auth.group(1)) if auth else None
    if auth and not who:
        return as_json({'message': 'Bad credentials', 'documentation_url': 'https://docs.github.com/rest'}, 401)
    if time.time() > RATE['reset']:
        RATE.update(used={}, reset=time.time() + 3600)
    limit = 5000 if who else RATE['limit']
    used = RATE['used'].get(who, 0)
    if path == '/rate_limit':
        core = {'limit': limit, 'remaining': max(0, limit - used), 'used': used, 'reset': int(RATE['reset'])}
        return as_json({'resources': {'core': core}, 'rate': core})
    if used >= limit:
        return refused('api.github.com')
    RATE['used'][who] = used + 1
    rate = {'X-RateLimit-Limit': str(limit), 'X-RateLimit-Remaining': str(limit - used - 1),
            'X-RateLimit-Used': str(used + 1), 'X-RateLimit-Reset': str(int(RATE['reset'])), 'X-RateLimit-Resource': 'core'}
    r = github_rest(path, q, who)
    r[1].update(rate)
    return r


def github_rest(path, q, who):
    if path == '/user':
        return as_json({'login': who, 'id': 1, 'type': 'User'}) if who else as_json(
            {'message': 'Requires authentication', 'documentation_url': 'https://docs.github.com/rest'}, 401)
    if path == '/search/repositories':
        words = [w.lower() for w in q.get('q', '').split() if ':' not in w]
        hits = [repo_info(os.path.join(GH, o, r)) for o in sorted(os.listdir(GH)) for r in sorted(os.listdir(os.path.join(GH, o)))]
        hits = [h for h in hits if words and all(w in (h['full_name'] + ' ' + h['description']).lower() for w in words)]
        hits.sort(key=lambda h: -h['stargazers_count'])
        per = int(q.get('per_page') or 30)
        return as_json({'total_count': len(hits), 'incomplete_results': False, 'items': hits[:per]})
    m = re.match(r'/repos/([^/]+)/([^/]+)(/.*)?$', path)
    repo = repo_path(m.group(1), m.group(2)) if m else None
    if not repo:
        return missing('api.github.com')
    sub, info = (m.group(3) or '').rstrip('/'), repo_info(repo)
    if sub == '':
        return as_json(info)
    if sub == '/releases':
        per, num = int(q.get('per_page') or 30), int(q.get('page') or 1)
        return as_json(releases(repo)[(num - 1) * per:num * per])
    if sub == '/releases/latest':
        stable = [r for r in releases(repo) if not r['prerelease'] and not r['draft']]
        return as_json(stable[0]) if stable else missing('api.github.com')
    if sub.startswith('/releases/tags/'):
        hit = [r for r in releases(repo) if r['tag_name'] == sub[len('/releases/tags/'):]]
        return as_json(hit[0]) if hit else missing('api.github.com')
    if sub.startswith('/git/trees/'):
        ref = sub[len('/git/trees/'):]
        if ref in (info['default_branch'], 'HEAD'):
            rel = ''
        else:  # a sub-tree asked for by the sha a former answer gave
            rel = next((i['path'] for i in tree_items(repo, '', True) if i['type'] == 'tree' and i['sha'] == ref), None)
            if rel is None:
                return missing('api.github.com')
        items = list(tree_items(repo, rel, q.get('recursive') not in (None, '', '0', 'false')))
        return as_json({'sha': tree_sha(repo, rel), 'tree': items, 'truncated': False})
    if sub == '/contents' or sub.startswith('/contents/'):
        rel, ref = sub[len('/contents/'):], q.get('ref') or info['default_branch']
        full = child(os.path.join(repo, 'tree'), rel)
        if not full:
            return missing('api.github.com')
        if os.path.isdir(full):
            return as_json([content_item(repo, (rel + '/' if rel else '') + n, ref) for n in entries(full)])
        item = content_item(repo, rel, ref)
        item.update(encoding='base64', content=base64.encodebytes(repo_file(repo, rel)).decode('ascii'))
        return as_json(item)
    return missing('api.github.com')


def github_web(method, path, q, headers):
    m = re.match(r'/([^/]+)/([^/]+)(/.*)?$', path)
    repo = repo_path(m.group(1), m.group(2)) if m else None
    if not repo:
        return missing('github.com')
    full, sub = repo_name(repo), (m.group(3) or '').rstrip('/')
    d = re.match(r'/releases/download/([^/]+)/([^/]+)$', sub)
    if d:
        if not child(os.path.join(repo, 'releases'), d.group(1) + '/' + d.group(2)):
            return missing('github.com')
        return moved('https://objects.githubusercontent.com/github-production-release-asset/%s/%s/%s'
                     % (full, quote(d.group(1)), quote(d.group(2))))
    rels = releases(repo)
    if sub == '/releases/latest':
        stable = [r for r in rels if not r['prerelease']]
        return moved(stable[0]['html_url']) if stable else missing('github.com')
    if sub.startswith('/releases/tag/'):
        rels = [r for r in rels if r['tag_name'] == sub[len('/releases/tag/'):]]
        if not rels:
            return missing('github.com')
    elif sub not in ('', '/releases'):
        return missing('github.com')
    body = '<h1><a href="/%s">%s</a></h1>\n<p>%s</p>\n' % (full, full, escape(repo_info(repo)['description']))
    for r in rels:
        body += '<section class="release"><h2><a href="%s">%s</a></h2>%s<relative-time datetime="%s"></relative-time>\n<pre>%s</pre>\n<ul>\n' % (
            r['html_url'], escape(r['name']), ' <span class="label">Pre-release</span>' if r['prerelease'] else '',
            r['published_at'], escape(r['body']))
        body += ''.join('<li><a href="%s">%s</a> %s</li>\n' % (a['browser_download_url'], escape(a['name']), human(a['size'])) for a in r['assets'])
        body += '</ul></section>\n'
    return page(body, title='Releases · ' + full)


def github_objects(method, path, q, headers):
    m = re.match(r'/github-production-release-asset/([^/]+)/([^/]+)/([^/]+)/([^/]+)$', path)
    repo = repo_path(m.group(1), m.group(2)) if m else None
    full = child(os.path.join(repo, 'releases'), m.group(3) + '/' + m.group(4)) if repo else None
    return served(m.group(4), content(full), True, 'application/octet-stream') if full else missing('objects')


def github_raw(method, path, q, headers):
    m = re.match(r'/([^/]+)/([^/]+)/([^/]+)/(.+)$', path)
    repo = repo_path(m.group(1), m.group(2)) if m else None
    data = repo_file(repo, m.group(4)) if repo and m.group(3) in (repo_info(repo)['default_branch'], 'HEAD') else None
    if data is None:
        return 404, {'Content-Type': TYPES['.txt']}, b'404: Not Found'
    return served(m.group(4), data, ctype=TYPES['.txt'])


# ---- SourceForge (and PortableApps, its project "portableapps") -----------------------------------

SF = os.path.join(DATA, 'sourceforge')


def sf_date(meta, rel, full):
    """A file's date comes from project.json "dates" (nearest listed folder); a folder's is its newest file's."""
    if os.path.isdir(full) and not is_archive(full):
        return max([sf_date(meta, rel + '/' + n, os.path.join(full, n)) for n in entries(full)] or ['2023-01-01'])
    parts = rel.strip('/').split('/')
    for i in range(len(parts), 0, -1):
        if '/'.join(parts[:i]) in meta.get('dates', {}):
            return meta['dates']['/'.join(parts[:i])]
    return meta.get('updated', '2023-01-01')


def sf_files(project, rel=''):
    """(path under files/, data path) of every file of a project below rel."""
    base = child(os.path.join(SF, project, 'files'), rel) if rel.strip('/') else os.path.join(SF, project, 'files')
    return [((rel.strip('/') + '/' + r).lstrip('/'), f) for r, f in walk(base)] if base and os.path.isdir(base) else []


def sf_download_url(project, rel):
    return 'https://sourceforge.net/projects/%s/files/%s/download' % (project, quote(rel))


def sf_release(project, meta, rel, full):
    data = content(full)
    return {'filename': '/' + rel, 'url': sf_download_url(project, rel), 'bytes': len(data),
            'date': sf_date(meta, rel, full) + ' 12:00:00', 'md5sum': hashlib.md5(data).hexdigest(),
            'mime_type': served(rel, b'')[1]['Content-Type'], 'sf_platform': ['windows'], 'sf_platform_default': ['windows']}


def sourceforge(method, path, q, headers):
    m = re.match(r'/p/([^/]+)/?$', path)
    if m:
        return moved('https://sourceforge.net/projects/%s/' % m.group(1), 301)
    if path.rstrip('/') == '/directory':
        return sf_directory(q.get('q', ''))
    m = re.match(r'/projects/([^/]+)(/.*)?$', path)
    project = m and os.path.isdir(os.path.join(SF, m.group(1))) and m.group(1)
    if not project:
        return missing('sourceforge.net')
    meta, sub = load(os.path.join(SF, project, 'project.json'), {}), m.group(2) or '/'
    best = [(r, f) for r, f in sf_files(project) if fnmatch.fnmatch(r.rsplit('/', 1)[-1], meta.get('best', '-'))]
    best = max([x for x in best if not prerelease(x[0])] or [None], key=lambda x: version_key(x[0]) if x else ())
    if sub == '/best_release.json':
        rel = sf_release(project, meta, *best) if best else None
        return as_json({'release': rel, 'platform_releases': {'windows': rel} if rel else {}})
    if sub == '/rss':
        items = sorted(sf_files(project, q.get('path', '')), key=lambda x: sf_date(meta, *x), reverse=True)[:100]
        xml = ''.join('<item><title><![CDATA[/%s]]></title><link>%s</link><guid>%s</guid><pubDate>%s</pubDate>'
                      '<media:content url="%s" type="%s" filesize="%d"/></item>\n' % (
                          r, escape(sf_download_url(project, r)), escape(sf_download_url(project, r)),
                          format_datetime(datetime.fromisoformat(sf_date(meta, r, f)).replace(hour=12, tzinfo=timezone.utc)),
                          escape(sf_download_url(project, r)), served(r, b'')[1]['Content-Type'], len(content(f))) for r, f in items)
        rss = ('<?xml version="1.0" encoding="utf-8"?>\n<rss version="2.0" xmlns:media="http://video.search.yahoo.com/mrss/">'
               '<channel><title>%s</title><link>https://sourceforge.net</link>\n%s</channel></rss>\n') % (escape(meta.get('name', project)), xml)
        return 200, {'Content-Type': 'application/rss+xml; charset=utf-8'}, rss.encode('utf-8')
    if sub in ('/', ''):
        link = '<a class="button download" href="%s">Download Latest Version</a> %s' % (
            sf_download_url(project, best[0]), best[0].rsplit('/', 1)[-1]) if best else ''
        return page('<h1>%s</h1>\n<p class="summary">%s</p>\n%s\n<a href="/projects/%s/files/">Files</a>' % (
            escape(meta.get('name', project)), escape(meta.get('summary', '')), link, project), title=meta.get('name', project))
    if sub == '/files/latest/download':
        return moved(sf_download_url(project, best[0])) if best else missing('sourceforge.net')
    rel = sub[len('/files/'):] if sub.startswith('/files/') else None
    if sub == '/files':
        return moved('https://sourceforge.net/projects/%s/files/' % project, 301)
    if rel is None:
        return missing('sourceforge.net')
    rel = re.sub(r'/download$', '', rel).strip('/')
    full = child(os.path.join(SF, project, 'files'), rel) if rel else os.path.join(SF, project, 'files')
    if not full:
        return missing('sourceforge.net')
    if not os.path.isdir(full) or is_archive(full):
        return moved('https://downloads.sourceforge.net/project/%s/%s' % (project, quote(rel)))
    rows = sorted(((n, os.path.join(full, n)) for n in entries(full)), key=lambda x: (sf_date(meta, rel + '/' + x[0], x[1]), x[0]), reverse=True)
    body = '<h1>%s Files</h1>\n<table id="files_list"><thead><tr><th id="files_name_h">Name</th><th id="files_date_h">Modified</th>' \
           '<th id="files_size_h">Size</th></tr></thead><tbody>\n' % escape(meta.get('name', project))
    for name, f in rows:
        sub_rel, date = (rel + '/' + name).strip('/'), sf_date(meta, (rel + '/' + name).strip('/'), f)
        if os.path.isdir(f) and not is_archive(f):
            body += '<tr title="%s" class="folder "><th scope="row" headers="files_name_h"><a href="/projects/%s/files/%s/" title="Click to enter %s" class="folder"><span class="name">%s</span></a></th>' \
                    '<td headers="files_date_h"><abbr title="%s 12:00:00 UTC">%s</abbr></td><td headers="files_size_h"></td></tr>\n' % (
                        escape(name), project, quote(sub_rel), escape(name), escape(name), date, date)
        else:
            body += '<tr title="%s" class="file "><th scope="row" headers="files_name_h"><a href="%s" title="Click to download %s" class="name">%s</a></th>' \
                    '<td headers="files_date_h"><abbr title="%s 12:00:00 UTC">%s</abbr></td><td headers="files_size_h">%s</td></tr>\n' % (
                        escape(name), escape(sf_download_url(project, sub_rel)), escape(name), escape(name), date, date, human(len(content(f))))
    return page(body + '</tbody></table>', title='%s - Browse /%s at SourceForge.net' % (meta.get('name', project), rel))


def sf_directory(query):
    words, body = query.lower().split(), '<h1>Search results</h1>\n<ul class="projects">\n'
    for project in sorted(os.listdir(SF)):
        meta = load(os.path.join(SF, project, 'project.json'), {})
        text = ' '.join([project, meta.get('name', ''), meta.get('summary', '')]).lower()
        if words and all(w in text for w in words):
            body += ('<li class="result" data-project="%s"><a href="/projects/%s/" class="result-heading-texts"><h2>%s</h2></a>'
                     '<p class="result-heading-summary">%s</p><span class="weekly-downloads">%s weekly downloads</span> '
                     '<time datetime="%s">Last Update: %s</time>%s</li>\n') % (
                project, project, escape(meta.get('name', project)), escape(meta.get('summary', '')),
                format(meta.get('weekly', 0), ','), sf_date(meta, '', os.path.join(SF, project, 'files')),
                sf_date(meta, '', os.path.join(SF, project, 'files')), ' <span class="mirror">Mirror</span>' if meta.get('mirror') else '')
    return page(body + '</ul>', title='Search results for "%s" - SourceForge' % query)


def sf_downloads(method, path, q, headers):
    m = re.match(r'/project/([^/]+)/(.+)$', path)
    if not m or not child(os.path.join(SF, m.group(1), 'files'), m.group(2)):
        return missing('downloads.sourceforge.net')
    mirrors = HOSTS['sourceForgeMirrors']
    mirror = mirrors[int(hashlib.sha1(path.encode()).hexdigest(), 16) % len(mirrors)]
    return moved('https://%s.dl.sourceforge.net/project/%s/%s?viasf=1' % (mirror, m.group(1), quote(m.group(2))))


def sf_mirror(method, path, q, headers):
    m = re.match(r'/project/([^/]+)/(.+)$', path)
    full = child(os.path.join(SF, m.group(1), 'files'), m.group(2)) if m else None
    return served(m.group(2).rsplit('/', 1)[-1], content(full)) if full else missing('mirror')


# ---- Chocolatey ---------------------------------------------------------------------------------

CHOCO = os.path.join(DATA, 'chocolatey')
FEED = 'https://community.chocolatey.org/api/v2/'


def choco_versions(pid):
    """Every version of a package (newest first): its nuspec metadata, folder and feed flags."""
    base = lookup(CHOCO, pid)
    if not base:
        return []
    meta, out = load(os.path.join(base, 'package.json'), {}), []
    for version in entries(base):
        folder = os.path.join(base, version)
        spec = next((os.path.join(folder, n) for n in entries(folder) if n.endswith('.nuspec')), None)
        if not spec:
            continue
        md = {e.tag.rsplit('}', 1)[-1]: (e.text or '') for e in ElementTree.parse(spec).getroot().iter()}
        out.append(dict(md, folder=folder, pre=prerelease(md['version']), downloads=meta.get('downloads', 0),
                        published=meta.get('published', {}).get(version, '2024-01-01')))
    out.sort(key=lambda v: version_key(v['version']), reverse=True)
    stable = [v for v in out if not v['pre']]
    for v in out:
        v['latest'], v['absolute'] = bool(stable) and v is stable[0], v is out[0]
    return out


def choco_entry(v):
    data = content(v['folder'], 'zip')
    key = "Packages(Id='%s',Version='%s')" % (v['id'], v['version'])
    props = [('Id', v['id'], ''), ('Version', v['version'], ''), ('Title', v.get('title', ''), ''),
             ('Summary', v.get('summary', ''), ''), ('Description', v.get('description', ''), ''),
             ('Tags', v.get('tags', ''), ''), ('ProjectUrl', v.get('projectUrl', ''), ''),
             ('DownloadCount', v['downloads'], 'Edm.Int32'), ('IsLatestVersion', str(v['latest']).lower(), 'Edm.Boolean'),
             ('IsAbsoluteLatestVersion', str(v['absolute']).lower(), 'Edm.Boolean'),
             ('IsPrerelease', str(v['pre']).lower(), 'Edm.Boolean'), ('Published', v['published'] + 'T12:00:00', 'Edm.DateTime'),
             ('PackageSize', len(data), 'Edm.Int64'), ('PackageHashAlgorithm', 'SHA512', ''),
             ('PackageHash', base64.b64encode(hashlib.sha512(data).digest()).decode(), '')]
    xml = ''.join('<d:%s%s>%s</d:%s>' % (n, ' m:type="%s"' % t if t else '', escape(str(val)), n) for n, val, t in props)
    return ('<entry><id>%s%s</id><title type="text">%s</title><summary type="text">%s</summary><updated>%sT12:00:00Z</updated>'
            '<author><name>%s</name></author><content type="application/zip" src="%spackage/%s/%s" />'
            '<m:properties>%s</m:properties></entry>\n') % (FEED, key, escape(v['id']), escape(v.get('summary', '')),
                                                            v['published'], escape(v.get('authors', '')), FEED, v['id'], v['version'], xml)


def choco_feed(title, versions):
    xml = ('<?xml version="1.0" encoding="utf-8"?>\n<feed xml:base="%s" xmlns="http://www.w3.org/2005/Atom" '
           'xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices" xmlns:m="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata">'
           '<title type="text">%s</title><id>%s%s</id><updated>2024-01-01T00:00:00Z</updated><link rel="self" title="%s" href="%s" />\n%s</feed>\n') % (
        FEED, title, FEED, title, title, title, ''.join(choco_entry(v) for v in versions))
    return 200, {'Content-Type': 'application/atom+xml;type=feed;charset=utf-8'}, xml.encode('utf-8')


def chocolatey(method, path, q, headers):
    unquoted = lambda s: (s or '').strip().strip("'")
    if path == '/api/v2/Search()':
        words, pre = unquoted(q.get('searchTerm')).lower().split(), q.get('includePrerelease', 'false').lower() == 'true'
        found = []
        for pid in sorted(os.listdir(CHOCO)):
            top = [v for v in choco_versions(pid) if v['absolute' if pre else 'latest']]
            text = ' '.join(top[0].get(k, '') for k in ('id', 'title', 'summary', 'tags')).lower() if top else ''
            if top and all(w in text for w in words):
                found.append(top[0])
        found.sort(key=lambda v: -v['downloads'])
        skip = int(q.get('$skip') or 0)
        return choco_feed('Search', found[skip:skip + int(q.get('$top') or 30)])
    if path == '/api/v2/FindPackagesById()':
        return choco_feed('FindPackagesById', choco_versions(unquoted(q.get('id'))))
    m = re.match(r"/api/v2/Packages\(Id='([^']+)',Version='([^']+)'\)$", path)
    if m:
        hit = [v for v in choco_versions(m.group(1)) if v['version'] == m.group(2)]
        return (200, {'Content-Type': 'application/atom+xml;type=entry;charset=utf-8'}, choco_entry(hit[0]).replace(
            '<entry>', '<entry xml:base="%s" xmlns="http://www.w3.org/2005/Atom" xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices" '
            'xmlns:m="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata">' % FEED, 1).encode('utf-8')) if hit else missing('chocolatey')
    m = re.match(r'/api/v2/package/([^/]+)(?:/([^/]+))?/?$', path)
    if m:
        hit = [v for v in choco_versions(m.group(1)) if v['version'] == m.group(2) or (not m.group(2) and v['latest'])]
        return moved('https://packages.chocolatey.org/%s.%s.nupkg' % (hit[0]['id'], hit[0]['version'])) if hit else missing('chocolatey')
    return missing('chocolatey')


def choco_packages(method, path, q, headers):
    name = path.strip('/')
    for pid in os.listdir(CHOCO):
        for v in choco_versions(pid):
            if name.lower() == ('%s.%s.nupkg' % (v['id'], v['version'])).lower():
                return served(name, content(v['folder'], 'zip'))
    return missing('packages.chocolatey.org')


# ---- FileHorse ----------------------------------------------------------------------------------

FH = os.path.join(DATA, 'filehorse')


def fh_program(slug):
    info = load(os.path.join(FH, slug + '.json'))
    if info and 'versionOf' in info:  # the vendor site's newest file decides the version shown here
        host, _, rel = info['versionOf'].partition('/')
        info['version'] = version_of(newest(entries(child(site_root(host), rel))) or '')
    return info


def filehorse(method, path, q, headers):
    if path.rstrip('/') == '/search':
        words, body = q.get('q', '').lower().split(), '<h1>Search results</h1>\n<div class="search-results">\n'
        for slug in sorted(n[:-5] for n in os.listdir(FH)):
            info = fh_program(slug)
            if words and all(w in (info['name'] + ' ' + info.get('summary', '')).lower() for w in words):
                body += ('<div class="search-result"><a class="title" href="https://www.filehorse.com/download-%s/">%s</a> '
                         '<span class="version">%s</span><p>%s</p></div>\n') % (slug, escape(info['name']), info['version'], escape(info.get('summary', '')))
        return page(body + '</div>' if '"search-result"' in body else body + '<p>No results found.</p></div>',
                    title='Search results for %s - FileHorse.com' % q.get('q', ''))
    m = re.match(r'/download-([a-z0-9-]+)/?$', path)
    info = fh_program(m.group(1)) if m else None
    if not info:
        return missing('www.filehorse.com')
    return page(('<h1>%(name)s <span class="version">%(version)s</span></h1>\n<p>%(summary)s</p>\n<ul class="info">\n'
                 '<li>Version: %(name)s %(version)s</li>\n<li>Date added: %(date)s</li>\n<li>Operating System: Windows 10 / Windows 11</li>\n'
                 '<li>Developer: <a href="%(homepage)s" rel="nofollow">%(developer)s</a></li>\n</ul>\n'
                 '<p><a class="download-button" href="https://www.filehorse.com/download-%(slug)s/download/">Download Latest Version</a></p>\n'
                 '<p>Official download page: <a href="%(official)s" rel="nofollow">%(official)s</a></p>')
                % dict(info, slug=m.group(1)), title='%s %s Download for Windows - FileHorse.com' % (info['name'], info['version']))


# ---- vendor websites ----------------------------------------------------------------------------

def site_root(host):
    host = HOSTS['alias'].get(host, host)
    path = os.path.join(DATA, 'sites', host)
    return path if os.path.isdir(path) else None


def expand(html, root):
    """Page templates: {{version DIR}} = the newest stable version among DIR's files;
    {{each DIR TEXT}} = TEXT once per file of DIR, newest first, with {name} {n} {size} {version}."""
    def each(m):
        folder = child(root, m.group(1))
        names = sorted(entries(folder), key=version_key, reverse=True)
        return ''.join(m.group(2).format(name=n, n=i + 1, version=version_of(n), size=human(len(content(os.path.join(folder, n)))))
                       for i, n in enumerate(names))
    html = re.sub(r'\{\{each (\S+) (.*?)\}\}', each, html, flags=re.S)
    return re.sub(r'\{\{version (\S+)\}\}', lambda m: version_of(newest(entries(child(root, m.group(1)))) or ''), html)


def website(method, path, q, headers, host, scheme, rawq):
    root = site_root(host)
    site = HOSTS['sites'].get(HOSTS['alias'].get(host, host), {})
    for prefix, target in site.get('redirect', {}).items():  # e.g. a download link that hands over to a CDN
        if path.startswith(prefix):
            return moved(target + quote(path[len(prefix):]) + ('?' + rawq if rawq else ''))
    script = site.get('script', {}).get(path)
    if script:  # a download script: the file named by a query value, sent as an attachment
        full = child(root, script['dir'] + '/' + q.get(script['param'], ''))
        return served(os.path.basename(full), content(full), True) if full and q.get(script['param']) else page('<p>File not found.</p>', 404)
    full = child(root, path + ('index.html' if path.endswith('/') else ''))
    if not full:
        return page('<h1>404 Not Found</h1>', 404, 'Not Found')
    if os.path.isdir(full) and not is_archive(full):
        return moved('%s://%s%s/' % (scheme, host, quote(path)), 301)
    if full.endswith('.html'):
        return 200, {'Content-Type': TYPES['.html']}, expand(content(full).decode('utf-8'), root).encode('utf-8')
    return served(os.path.basename(full), content(full))


# ---- routing and the HTTP server ----------------------------------------------------------------

SERVICES = {'api.github.com': api_github, 'github.com': github_web, 'objects.githubusercontent.com': github_objects,
            'raw.githubusercontent.com': github_raw, 'sourceforge.net': sourceforge, 'downloads.sourceforge.net': sf_downloads,
            'community.chocolatey.org': chocolatey, 'packages.chocolatey.org': choco_packages, 'www.filehorse.com': filehorse}


def route(method, scheme, host, path, rawq, headers):
    """(status, headers, body) for a logical request, or None when the connection should fail."""
    q = {k: v[-1] for k, v in parse_qs(rawq, keep_blank_values=True).items()}
    full = (host + path + ('?' + unquote(rawq) if rawq else '')).lower()
    service = SERVICES.get(host) or (sf_mirror if host.endswith('.dl.sourceforge.net') else None)
    if not service and not site_root(host):
        return None
    if host in HOSTS['httpOnly'] and scheme != 'http':
        return None
    if scheme == 'http' and host not in HOSTS['httpOnly']:
        return moved('https://' + host + quote(path) + ('?' + rawq if rawq else ''), 301)
    if any(b.lower() == host or full.startswith(b.lower() if '/' in b else b.lower() + '/') for b in BLOCK):
        return refused(host)
    if service:
        return service(method, path, q, headers)
    return website(method, path, q, headers, host, scheme, rawq)


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    quiet = False

    def do_GET(self):
        split = urlsplit(self.path)
        host, _, rest = split.path.lstrip('/').partition('/')
        scheme = 'http' if self.headers.get('X-Forwarded-Proto', '').lower() == 'http' else 'https'
        headers = {k.title(): v for k, v in self.headers.items()}
        try:
            r = route(self.command, scheme, host.lower(), unquote('/' + rest), split.query, headers)
        except Exception as e:  # a data fault shows as a server error, never as a stopped server
            r = 500, {'Content-Type': TYPES['.txt']}, ('stub error: %s\n' % e).encode('utf-8')
        line = '%s %s://%s/%s%s -> %%s%s' % (self.command, scheme, host, rest.replace('%', '%%'), '?' + split.query.replace('%', '%%') if split.query else '',
                                           ' (auth)' if 'Authorization' in headers else '')
        if r is None:
            self.note(line % 'no answer')
            self.close_connection = True
            return
        status, h, body = r
        if status == 200:
            h.setdefault('ETag', '"%s"' % hashlib.sha1(body).hexdigest()[:20])
            h['Accept-Ranges'] = 'bytes'
            rng = re.fullmatch(r'bytes=(\d*)-(\d*)', self.headers.get('Range', '').strip())
            if self.headers.get('If-None-Match') == h['ETag']:
                status, body = 304, b''
            elif rng and (rng.group(1) or rng.group(2)):
                total = len(body)
                start = int(rng.group(1)) if rng.group(1) else max(0, total - int(rng.group(2)))
                end = min(int(rng.group(2)), total - 1) if rng.group(1) and rng.group(2) else total - 1
                if start >= total or start > end:
                    status, body, h['Content-Range'] = 416, b'', 'bytes */%d' % total
                else:
                    status, body, h['Content-Range'] = 206, body[start:end + 1], 'bytes %d-%d/%d' % (start, end, total)
        self.note(line % status)
        self.send_response(status)
        for k, v in h.items():
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD':
            target = (host + unquote('/' + rest)).lower()
            rate = next((r for prefix, r in SLOW.items() if target.startswith(prefix.lower())), 0)
            try:
                if not rate:
                    self.wfile.write(body)
                for i in range(0, len(body) if rate else 0, 1024):
                    self.wfile.write(body[i:i + 1024])
                    self.wfile.flush()
                    time.sleep(1024.0 / rate)
            except (BrokenPipeError, ConnectionResetError):
                self.close_connection = True

    do_HEAD = do_GET

    def note(self, text):
        if not self.quiet:
            sys.stderr.write('upstream: %s\n' % text)
            sys.stderr.flush()

    def log_message(self, fmt, *args):
        pass


def main(argv):
    port, i = 8931, 0
    while i < len(argv):
        arg, value = argv[i], argv[i + 1] if i + 1 < len(argv) else ''
        if arg == '--port':
            port, i = int(value), i + 1
        elif arg == '--block':
            BLOCK.append(value)
            i += 1
        elif arg == '--rate-limit':
            RATE['limit'], i = int(value), i + 1
        elif arg == '--quiet':
            Handler.quiet = True
        elif arg == '--exit-on-eof':
            threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
        else:
            sys.exit('usage: upstream.py [--port N] [--block HOST[/PATH]]... [--rate-limit N] [--quiet] [--exit-on-eof]')
        i += 1
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    server.daemon_threads = True
    print('upstream: http://127.0.0.1:%d' % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main(sys.argv[1:])
