// The editor page's browser calls (Home, RawEditor, FormattedPreview call these as dmd.*).
window.dmd = (function () {
  const edited = new WeakSet();

  function point(x, y) { return { x: x, y: y }; }

  return {
    // ---- positions ----
    clientToLayout(x, y) { return point(x, y); },
    anchorBelow(el) {
      const r = el.getBoundingClientRect();
      return point(r.left, r.bottom + 4);
    },
    placeFixedOverlay(el, x, y) {
      if (!el) return;
      el.style.position = 'fixed';
      const w = el.offsetWidth, h = el.offsetHeight;
      el.style.left = Math.max(0, Math.min(x, window.innerWidth - w - 4)) + 'px';
      el.style.top = Math.max(0, Math.min(y, window.innerHeight - h - 4)) + 'px';
    },
    scrollNavActiveIntoView(list, path) {
      if (!list || !path) return false;
      const row = Array.from(list.querySelectorAll('[data-folder-path]'))
        .find(r => r.getAttribute('data-folder-path') === path);
      if (!row) return false;
      row.scrollIntoView({ block: 'nearest' });
      return true;
    },
    copyText(text) { return navigator.clipboard.writeText(text); },

    // ---- raw editor ----
    getSelection(ta) { return { start: ta.selectionStart, end: ta.selectionEnd, value: ta.value }; },
    setSelection(ta, start, end) {
      if (!ta) return;
      ta.focus();
      ta.setSelectionRange(start, end);
    },
    wireSpellMenu(ta, dotnet) {
      if (!ta || ta._dmdSpell) return;
      ta._dmdSpell = true;
      ta.addEventListener('contextmenu', async e => {
        const v = ta.value, pos = ta.selectionStart;
        let s = pos, t = pos;
        while (s > 0 && /[\p{L}']/u.test(v[s - 1])) s--;
        while (t < v.length && /[\p{L}']/u.test(v[t])) t++;
        if (s === t) return;
        const words = await dotnet.invokeMethodAsync('OnSpellSuggest', v.slice(s, t));
        if (!words || words.length === 0) return;
        e.preventDefault();
        const menu = document.createElement('div');
        menu.className = 'spell-menu ctx-menu';
        const close = () => { menu.remove(); document.removeEventListener('mousedown', outside, true); };
        const outside = ev => { if (!menu.contains(ev.target)) close(); };
        for (const w of words) {
          const b = document.createElement('button');
          b.type = 'button';
          b.className = 'spell-menu-item';
          b.textContent = w;
          b.addEventListener('click', () => {
            ta.value = v.slice(0, s) + w + v.slice(t);
            ta.setSelectionRange(s + w.length, s + w.length);
            ta.dispatchEvent(new Event('input', { bubbles: true }));
            close();
          });
          menu.appendChild(b);
        }
        document.body.appendChild(menu);
        dmd.placeFixedOverlay(menu, e.clientX, e.clientY);
        document.addEventListener('mousedown', outside, true);
      });
    },

    // ---- formatted view ----
    setPreviewHtml(root, html) {
      if (!root) return;
      root.innerHTML = html || '';
      edited.delete(root);
    },
    enhancePreview(root) {
      if (!root) return;
      root.querySelectorAll('h1,h2,h3,h4,h5,h6').forEach(h => {
        if (!h.id) h.id = h.textContent.trim().toLowerCase().replace(/[^\p{L}\p{N}\s-]/gu, '').replace(/\s+/g, '-');
      });
      root.querySelectorAll('a[href^="http"]').forEach(a => { a.title = a.title || a.href; });
    },
    wirePreviewLinks(root, dotnet) {
      if (!root) return;
      root._dmdDotnet = dotnet;
      if (root._dmdLinks) return;
      root._dmdLinks = true;
      root.addEventListener('click', e => {
        const a = e.target.closest('a[href]');
        if (!a || !root.contains(a)) return;
        e.preventDefault();
        const href = a.getAttribute('href');
        if (href.startsWith('#')) dmd.scrollToAnchor(root, href.slice(1));
        else root._dmdDotnet.invokeMethodAsync('OnPreviewLinkClick', href);
      });
    },
    wireFormattedEditor(root, dotnet, generation) {
      if (!root) return;
      root.contentEditable = 'true';
      root._dmdDotnet = dotnet;
      root._dmdGeneration = generation;
      if (root._dmdEditor) return;
      root._dmdEditor = true;
      let timer = 0;
      root.addEventListener('input', () => {
        edited.add(root);
        clearTimeout(timer);
        timer = setTimeout(() => root._dmdDotnet.invokeMethodAsync(
          'OnFormattedHtmlChanged', dmd.getPreviewSourceHtml(root), root._dmdGeneration), 400);
      });
    },
    hasFormattedEdits(root) { return !!root && edited.has(root); },
    getPreviewSourceHtml(root) { return root ? root.innerHTML : ''; },
    applyPreviewFormat(root, kind) {
      if (!root) return;
      root.focus();
      const blocks = { paragraph: 'P', h1: 'H1', h2: 'H2', h3: 'H3', quote: 'BLOCKQUOTE', codeblock: 'PRE' };
      const commands = { bold: 'bold', italic: 'italic', underline: 'underline', strike: 'strikeThrough',
        ul: 'insertUnorderedList', ol: 'insertOrderedList', hr: 'insertHorizontalRule' };
      const snippets = {
        code: () => '<code>' + (window.getSelection().toString() || 'code') + '</code>',
        task: () => '<ul><li>[ ] </li></ul>',
        table: () => '<table><thead><tr><th>Col A</th><th>Col B</th></tr></thead><tbody><tr><td>one</td><td>two</td></tr></tbody></table>',
        math: () => '<p>$$E = mc^2$$</p>',
        mermaid: () => '<pre><code class="language-mermaid">flowchart LR\n  A[Start] --&gt; B[Done]</code></pre>',
      };
      if (blocks[kind]) document.execCommand('formatBlock', false, blocks[kind]);
      else if (commands[kind]) document.execCommand(commands[kind]);
      else if (snippets[kind]) document.execCommand('insertHTML', false, snippets[kind]());
      else return;
      edited.add(root);
    },
    scrollToAnchor(root, anchor) {
      if (!root || !anchor) return;
      const el = root.querySelector('#' + CSS.escape(anchor)) || root.querySelector('[name="' + CSS.escape(anchor) + '"]');
      if (el) el.scrollIntoView({ block: 'start' });
    },

    // ---- shell ----
    wireHotkeys(dotnet) {
      window._dmdHotkeys = dotnet;
      if (window._dmdHotkeysWired) return;
      window._dmdHotkeysWired = true;
      document.addEventListener('keydown', e => {
        const mod = e.ctrlKey || e.metaKey;
        let action = null;
        if (mod && !e.shiftKey && !e.altKey) {
          action = { n: 'new', o: 'open', s: 'save', '[': 'back' }[e.key.toLowerCase()] || null;
        } else if (e.altKey && e.key === 'ArrowLeft') {
          action = 'back';
        }
        if (!action) return;
        e.preventDefault();
        window._dmdHotkeys.invokeMethodAsync('OnHotkey', action);
      });
    },
    wireTabBarMiddleClose(bar, dotnet) {
      if (!bar) throw new Error('tab bar not rendered');
      bar._dmdDotnet = dotnet;
      if (bar._dmdMiddle) return;
      bar._dmdMiddle = true;
      bar.addEventListener('mousedown', e => { if (e.button === 1) e.preventDefault(); });
      bar.addEventListener('auxclick', e => {
        if (e.button !== 1) return;
        const tab = e.target.closest('[data-tab-id]');
        if (tab) bar._dmdDotnet.invokeMethodAsync('OnTabMiddleClick', tab.getAttribute('data-tab-id'));
      });
    },
    wireNavSplitter(splitter, shell, min, max, width, dotnet) {
      if (!splitter || !shell) throw new Error('splitter not rendered');
      splitter.onpointerdown = down => {
        down.preventDefault();
        splitter.setPointerCapture(down.pointerId);
        const startX = down.clientX, startW = width;
        let w = startW;
        splitter.onpointermove = mv => {
          w = Math.max(min, Math.min(max, startW + mv.clientX - startX));
          shell.style.setProperty('--nav-w', w + 'px');
        };
        splitter.onpointerup = () => {
          splitter.onpointermove = null;
          splitter.onpointerup = null;
          width = w;
          dotnet.invokeMethodAsync('OnNavWidthChanged', w);
        };
      };
    },
    wireLinkMapViewport(viewport, dotnet) {
      if (!viewport) throw new Error('link map not rendered');
      viewport._dmdDotnet = dotnet;
      // The view lives on the element, so a rewire for a new map resets what the listeners read.
      viewport._dmdView = { scale: 1, x: 0, y: 0 };
      const apply = () => {
        const { scale, x, y } = viewport._dmdView, surface = viewport.querySelector('.link-map-surface');
        if (surface) surface.style.transform = `translate(${x}px,${y}px) scale(${scale})`;
      };
      apply();
      if (viewport._dmdMap) return;
      viewport._dmdMap = true;
      const panel = viewport.closest('.link-map-panel') || viewport.parentElement;
      panel.addEventListener('click', e => {
        const zoom = e.target.closest('[data-lm-zoom]');
        if (!zoom) return;
        const k = zoom.getAttribute('data-lm-zoom'), v = viewport._dmdView;
        if (k === 'reset') { v.scale = 1; v.x = 0; v.y = 0; } else v.scale = Math.max(0.3, Math.min(3, v.scale * (k === 'in' ? 1.2 : 1 / 1.2)));
        apply();
      });
      viewport.addEventListener('wheel', e => {
        e.preventDefault();
        const v = viewport._dmdView;
        v.scale = Math.max(0.3, Math.min(3, v.scale * (e.deltaY < 0 ? 1.1 : 1 / 1.1)));
        apply();
      }, { passive: false });
      viewport.addEventListener('pointerdown', e => {
        if (e.target.closest('.lm-node')) return;
        const v = viewport._dmdView, sx = e.clientX - v.x, sy = e.clientY - v.y;
        const move = m => { v.x = m.clientX - sx; v.y = m.clientY - sy; apply(); };
        const up = () => { window.removeEventListener('pointermove', move); window.removeEventListener('pointerup', up); };
        window.addEventListener('pointermove', move);
        window.addEventListener('pointerup', up);
      });
      viewport.addEventListener('click', e => {
        const node = e.target.closest('.lm-node');
        if (!node) return;
        const path = node.getAttribute('data-lm-path'), uri = node.getAttribute('data-lm-uri');
        if (path || uri) viewport._dmdDotnet.invokeMethodAsync('OnMapNodeActivate', path, uri);
      });
    },
  };
})();
