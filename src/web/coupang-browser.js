/*
 * Runs inside the Aside browser's repl for CoupangBrowserGateway.Run, as one expression that the
 * gateway awaits; twCoupangFolder names the run folder. It reads input.json (accountOnly,
 * originalUrl, expectedAccount), opens its own tab on the partners site and reads the signed-in
 * partners ID. For an account check that is the result; otherwise it pastes the original product
 * address into the site's link maker and reads back the product address and short link the site
 * shows, or the site's restriction notice. cancel.json stops the run before the link is made, and
 * result.json always ends the run after the tab is closed and checked gone.
 */
(async () => {
  const dir = twCoupangFolder, file = name => dir + '/' + name;
  const write = async (name, value) => { await fs.writeFile(file(name + '.tmp'), JSON.stringify(value), 'utf8'); await fs.rename(file(name + '.tmp'), file(name)); };
  const job = JSON.parse(await fs.readFile(file('input.json'), 'utf8'));
  const out = { kind: 'error', cleanupVerified: false, accountVerified: false, originalVerified: false, resultVerified: false, message: '',
    account: '', originalUrl: '', shortUrl: '', sourceUrl: '', channel: '', issuedAt: '', ownedTargetId: '' };
  // A product option as "id|itemId|vendorItemId" (options only where the expected address has them), or '' for any other address.
  const option = (url, like) => {
    let u; try { u = new URL(url); } catch { return ''; }
    const m = /^\/vp\/products\/([0-9]+)\/?$/.exec(u.pathname), l = like ? new URL(like).searchParams : u.searchParams;
    if (u.protocol !== 'https:' || u.port || !['www.coupang.com', 'coupang.com'].includes(u.hostname) || !m) return '';
    return [m[1], ...['itemId', 'vendorItemId'].map(k => l.get(k) ? u.searchParams.get(k) || '' : '')].join('|');
  };
  let tab = null;
  try {
    tab = await openTab('https://partners.coupang.com/');
    out.ownedTargetId = tab.targetId; await write('owned-tab.json', tab.targetId);
    if (new URL(tab.url()).hostname !== 'partners.coupang.com' || new URL(tab.url()).pathname === '/login')
      throw new Error('Aside 브라우저에서 쿠팡파트너스에 로그인한 뒤 다시 시도해 주세요.');
    out.account = ((await tab.text('#partnersId')) || '').trim();
    out.accountVerified = /^AF[0-9]{5,20}$/.test(out.account); out.sourceUrl = tab.url();
    if (!out.accountVerified) throw new Error('쿠팡파트너스 화면에서 파트너스 ID를 확인하지 못했어요.');
    if (job.expectedAccount && out.account !== job.expectedAccount)
      throw new Error('Aside에 로그인한 파트너스 계정(' + out.account + ')이 확인한 계정(' + job.expectedAccount + ')과 달라요. 링크를 만들지 않았어요.');
    if (job.accountOnly) out.kind = 'account';
    else {
      await tab.goto('/affiliate/ws/link-to-any-page');
      await tab.fill('#url', job.originalUrl);
      if (await fs.stat(file('cancel.json')).then(() => true, () => false)) throw new Error('프로그램이 링크 발급을 취소했어요.');
      await tab.click('#makeLink');
      out.sourceUrl = tab.url();
      // Every page of the site names the signed-in member; the link is this account's only if it still does.
      if (((await tab.text('#partnersId')) || '').trim() !== out.account) { out.accountVerified = false; throw new Error('링크를 만드는 중 쿠팡파트너스 계정이 바뀌었어요.'); }
      const restricted = await tab.text('#restricted'), error = await tab.text('#error');
      if (restricted !== null) {
        out.kind = 'restricted';
        out.message = '쿠팡파트너스에서 링크 발급이 제한된 상품이에요. 다른 상품을 골라 주세요. (' + restricted.trim() + ')';
      } else {
        if (error !== null || !tab.$('#originalUrl') || !tab.$('#shortUrl')) throw new Error(error ? '쿠팡파트너스: ' + error.trim() : '쿠팡파트너스 링크 생성 결과를 찾지 못했어요.');
        out.originalUrl = tab.$('#originalUrl').attrs.href; out.shortUrl = (await tab.value('#shortUrl')).trim();
        out.originalVerified = option(job.originalUrl) !== '' && option(out.originalUrl, job.originalUrl) === option(job.originalUrl);
        out.resultVerified = /^https:\/\/link\.coupang\.com\/a\/[A-Za-z0-9_-]+$/.test(out.shortUrl);
        if (!out.originalVerified || !out.resultVerified) throw new Error('쿠팡파트너스가 만든 링크의 상품·옵션이 요청과 달라요.');
        out.issuedAt = new Date().toISOString(); out.kind = 'issued';
      }
    }
  } catch (e) {
    out.kind = 'error'; out.message = e && e.message || String(e);
  } finally {
    if (tab) { try { await closeTab(tab); } catch { } }
    out.cleanupVerified = !tab || !(await listBrowserTabs()).some(t => t.targetId === tab.targetId);
    await write('result.json', out);
  }
})()
