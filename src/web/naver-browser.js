/*
 * Runs inside the Aside browser's repl for NaverGateway.Reserve, as one expression that the
 * gateway awaits; twNaverFolder names the run folder. It reads input.json (the NaverJob), opens
 * its own tab on the blog's write page, fills title, content (the composed HTML), visibility and
 * the KST reservation time, then writes commit-request.json and waits for commit-ack.json before
 * pressing publish. Afterwards, and for an inspect-only job instead of writing, it finds the
 * reservation in the blog's reservation list and reads its page back. progress.json reports each
 * stage, cancel.json stops the run, a sign-in page gives login_required, and result.json always
 * ends the run after the tab is closed and checked gone.
 */
(async () => {
  const dir = twNaverFolder, file = name => dir + '/' + name;
  const exists = name => fs.stat(file(name)).then(() => true, () => false);
  const write = async (name, value) => { await fs.writeFile(file(name + '.tmp'), JSON.stringify(value), 'utf8'); await fs.rename(file(name + '.tmp'), file(name)); };
  const normal = s => String(s ?? '').replace(/\r\n?/g, '\n').replace(/\u00a0/g, ' ').replace(/\u200b/g, '').trim();
  const job = JSON.parse(await fs.readFile(file('input.json'), 'utf8')), pub = job.publication, home = 'https://blog.naver.com/' + job.blogId;
  const out = { kind: 'error', cleanupVerified: false, message: '', ownedTargetId: '', result: null };
  class Stop extends Error {}
  class SignedOut extends Error {}
  let tab = null;
  const stage = async text => {
    if (await exists('cancel.json')) throw new Stop('프로그램이 네이버 예약 처리를 취소했어요.');
    await write('progress.json', { jobId: job.id, stage: text });
  };
  // Anything off blog.naver.com after a step means the blog sent the browser to sign in; 403 means
  // another account is signed in.
  const onBlog = () => { if (new URL(tab.url()).host !== 'blog.naver.com' || tab.status() === 403) throw new SignedOut('네이버 로그인이 필요해요. Aside 브라우저에서 ' + job.blogId + ' 블로그 관리자로 로그인해 주세요.'); };
  const refused = async () => { const error = await tab.text('#error'); if (error !== null || tab.status() >= 400) throw new Error(error || '네이버가 요청을 거절했어요. (' + tab.status() + ')'); };
  // The job's instant as the blog shows it: KST, "yyyy.MM.dd. HH:mm".
  const kst = new Date(new Date(job.scheduledFor).getTime() + 9 * 3600000), two = n => String(n).padStart(2, '0');
  const date = kst.getUTCFullYear() + '-' + two(kst.getUTCMonth() + 1) + '-' + two(kst.getUTCDate()), hour = two(kst.getUTCHours()), minute = two(kst.getUTCMinutes());
  const shown = date.replace(/-/g, '.') + '. ' + hour + ':' + minute;
  try {
    await stage('네이버 글쓰기 화면 여는 중');
    tab = await openTab();
    out.ownedTargetId = tab.targetId; await write('owned-tab.json', tab.targetId);
    await tab.goto(home + '/postwrite');
    onBlog(); await refused();
    let source = '';
    if (!job.inspectOnly) {
      await stage('제목·본문·공개 범위·예약 시각 입력 중');
      await tab.fill('#title', pub.title); await tab.fill('#content', pub.html);
      await tab.check('input[name=open][value=' + job.visibility + ']');
      await tab.fill('#publishDate', date); await tab.fill('#publishHour', hour); await tab.fill('#publishMinute', minute);
      await stage('예약 저장 허가 기다리는 중');
      await write('commit-request.json', { jobId: job.id });
      for (let end = Date.now() + 120000; ; await new Promise(r => setTimeout(r, 100))) {
        if (await exists('cancel.json')) throw new Stop('프로그램이 예약 저장을 허가하지 않았어요.');
        let ack = null; try { ack = JSON.parse(await fs.readFile(file('commit-ack.json'), 'utf8')); } catch { }
        if (ack && ack.jobId === job.id && ack.allow === true) break;
        if (Date.now() > end) throw new Error('예약 저장 허가를 기다리다 시간이 초과됐어요.');
      }
      await stage('네이버 예약 발행 저장 중');
      await tab.click('#publishButton');
      onBlog(); await refused();
      source = tab.url();
    }
    await stage('예약 목록에서 확인 중');
    await tab.goto(home + '/reserved'); onBlog(); await refused();
    const rows = tab.$$('li.reservation').filter(r => r.$('a.title') && (source ? new URL(r.$('a.title').attrs.href, home).href === source
      : normal(r.$('a.title').text) === normal(pub.title) && r.$('.time') && r.$('.time').text === shown));
    if (rows.length !== 1) throw new Error(rows.length ? '같은 제목과 시각의 네이버 예약이 여러 개예요. 네이버 예약 목록에서 확인해 주세요.'
      : '네이버 예약 목록에서 이 글을 찾지 못했어요.');
    const label = rows[0].$('.label') ? rows[0].$('.label').text : '';
    await stage('예약 글 원문 읽는 중');
    await tab.goto(rows[0].$('a.title').attrs.href); onBlog(); await refused();
    const title = await tab.text('#title'), body = tab.$$('#postContent p').map(p => p.text).join('\n');
    const at = /^(\d{4})\.(\d{2})\.(\d{2})\. (\d{2}):(\d{2})$/.exec((await tab.text('#publishAt')) || '');
    const open = { '전체공개': 'public', '비공개': 'private' }[await tab.text('#openType')] || '';
    out.result = {
      listVerified: rows[0].$('.time').text === shown && normal(rows[0].$('a.title').text) === normal(title),
      contentVerified: normal(title) === normal(pub.title) && normal(body) === normal(pub.body),
      blogId: new URL(tab.url()).pathname.split('/')[1], title: title || '', body,
      scheduledFor: at ? at[1] + '-' + at[2] + '-' + at[3] + 'T' + at[4] + ':' + at[5] + ':00+09:00' : '',
      reservationLabel: label, sourceUrl: tab.url(), visibility: open, category: (await tab.text('#category')) || ''
    };
    out.kind = 'scheduled';
  } catch (e) {
    out.kind = e instanceof SignedOut ? 'login_required' : e instanceof Stop ? 'cancelled' : 'error';
    out.message = e && e.message || String(e);
  } finally {
    if (tab) { try { await closeTab(tab); } catch { } }
    out.cleanupVerified = !tab || !(await listBrowserTabs()).some(t => t.targetId === tab.targetId);
    await write('result.json', out);
  }
})()
