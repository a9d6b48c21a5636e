// Центр отчётов: панель обзора, быстрый поиск, календарь, подсказки, ход обновления и фрагменты hx-get.
(() => {
    const $ = (selector, root = document) => root.querySelector(selector);
    const el = (tag, className, text) => Object.assign(document.createElement(tag), { className, textContent: text ?? '' });

    // Ответ страницы; если вход истёк, сервер уводит на /Login — туда же уходит и страница.
    async function get(url) {
        const response = await fetch(url);
        if (response.redirected) {
            location.assign(response.url);
            throw new Error('redirected');
        }
        return response;
    }

    // Выдвижная панель: группа, хранилище или компьютер, как их отдаёт главная страница.
    const backdrop = el('div', 'backdrop'), drawer = el('aside', 'drawer');
    backdrop.hidden = drawer.hidden = true;
    document.body.append(backdrop, drawer);

    async function openPanel(button) {
        const d = button.dataset;
        const query = new URLSearchParams({ handler: d.panel[0].toUpperCase() + d.panel.slice(1) });
        for (const [name, key] of [['key', 'key'], ['clientKey', 'client'], ['machine', 'machine'], ['from', 'from']]) {
            if (d[key]) query.set(name, d[key]);
        }
        const response = await get('/?' + query);
        const body = await response.text();
        if (response.ok) {
            drawer.innerHTML = body;
        } else {
            const head = el('div', 'dr-head'), close = el('button', 'icon-btn', '✕');
            close.type = 'button';
            close.dataset.close = '';
            head.append(el('p', 'bad', body || 'Не удалось открыть: ' + response.status), close);
            drawer.replaceChildren(head);
        }
        drawer.hidden = backdrop.hidden = false;
        $('[data-search-list]')?.replaceChildren();
    }

    const closePanel = () => drawer.hidden = backdrop.hidden = true;

    // Календарь: следующие клиенты с теми же «только с проблемами» и поиском, что у страницы.
    async function moreRows(button) {
        const query = new URLSearchParams(location.search);
        query.set('handler', 'CalendarRows');
        query.set('skip', button.dataset.skip);
        button.disabled = true;
        try {
            const foot = button.closest('.crow-foot');
            foot.insertAdjacentHTML('afterend', await (await get(location.pathname + '?' + query)).text());
            foot.remove();
        } catch {
            button.disabled = false;
        }
    }

    // Своё имя компьютера в центре: форма уходит обработчику Rename главной страницы.
    function rename(button) {
        const row = button.closest('[data-machine]');
        const current = $('.host', row) ? $('b', row).textContent : '';
        const alias = prompt(`Имя компьютера ${row.dataset.machine} в центре (пусто — имя Windows):`, current);
        if (alias === null) return;
        const form = Object.assign(document.createElement('form'), { method: 'post', action: '/?handler=Rename' });
        const fields = {
            clientKey: row.dataset.client, machineName: row.dataset.machine, alias,
            returnUrl: location.pathname + location.search,
            __RequestVerificationToken: $('input[name="__RequestVerificationToken"]')?.value ?? '',
        };
        for (const [name, value] of Object.entries(fields)) {
            form.append(Object.assign(document.createElement('input'), { type: 'hidden', name, value }));
        }
        document.body.append(form);
        form.submit();
    }

    document.addEventListener('click', event => {
        const target = event.target;
        const panel = target.closest('[data-panel]');
        if (panel) return openPanel(panel);
        if (target === backdrop || target.closest('[data-close]')) return closePanel();
        const more = target.closest('.crow-more');
        if (more) return moreRows(more);
        const ren = target.closest('.ren');
        if (ren) return rename(ren);
    });
    document.addEventListener('keydown', event => event.key === 'Escape' && closePanel());

    // Поиск внутри списка группы и быстрый переход к компьютеру.
    const states = { ok: 'в порядке', bad: 'сбой', silent: 'молчит' };
    let timer;
    async function search(input) {
        const list = $('[data-search-list]', input.parentElement);
        const q = input.value.trim();
        if (!q) return list.replaceChildren();
        const found = await (await get('/?handler=Search&q=' + encodeURIComponent(q))).json();
        list.replaceChildren(...found.map(m => {
            const button = el('button', 'group-row ' + m.state);
            button.type = 'button';
            Object.assign(button.dataset, { panel: 'machine', client: m.clientKey, machine: m.machine });
            button.append(el('b', '', m.alias), el('span', '', m.clientName), el('em', '', states[m.state]));
            return button;
        }));
        if (!found.length) list.append(el('p', 'crow-none', 'Не нашлось.'));
    }

    document.addEventListener('input', event => {
        const input = event.target;
        if (input.matches('[data-group-search]')) {
            const q = input.value.trim().toLowerCase();
            for (const row of (input.closest('.dr-body') ?? document).querySelectorAll('.group-row[data-s]')) {
                row.hidden = !row.dataset.s.includes(q);
            }
        } else if (input.matches('[data-search]')) {
            clearTimeout(timer);
            timer = setTimeout(() => search(input), 250);
        }
    });

    // Подсказка data-tip: «заголовок|текст».
    const tip = el('div', 'tip');
    tip.hidden = true;
    document.body.append(tip);
    function showTip(event) {
        const target = event.target.closest?.('[data-tip]');
        if (!target) return tip.hidden = true;
        const text = target.dataset.tip, bar = text.indexOf('|');
        tip.replaceChildren(el('b', '', bar < 0 ? text : text.slice(0, bar)));
        if (bar >= 0) tip.append(document.createElement('br'), text.slice(bar + 1));
        tip.hidden = false;
        const box = target.getBoundingClientRect();
        tip.style.left = Math.max(4, Math.min(box.left, innerWidth - tip.offsetWidth - 8)) + 'px';
        tip.style.top = box.bottom + 6 + 'px';
    }
    document.addEventListener('mouseover', showTip);
    document.addEventListener('focusin', showTip);
    document.addEventListener('scroll', () => tip.hidden = true, true);

    // Ход обновления: опрос ?handler=Status, по окончании или со сменой версии — перезагрузка.
    const watch = $('[data-update-watch]');
    if (watch) {
        setInterval(async () => {
            try {
                const state = await (await get(watch.dataset.updateWatch)).json();
                if (!state.inProgress || state.hubVersion !== watch.dataset.version) return location.reload();
                $('[data-update-text]', watch).textContent = state.status;
                const bar = $('progress', watch);
                bar.hidden = state.downloadPercent == null;
                bar.value = state.downloadPercent ?? 0;
            } catch {
                // Центр перезапускается после установки: опрос продолжается.
            }
        }, 2000);
    }

    // Фрагменты hx-get: загружаются при открытии страницы в hx-target (или в сам элемент).
    for (const host of document.querySelectorAll('[hx-get]')) {
        const target = host.hasAttribute('hx-target') ? $(host.getAttribute('hx-target')) : host;
        get(host.getAttribute('hx-get')).then(r => r.ok ? r.text() : Promise.reject()).then(body => {
            const selector = host.getAttribute('hx-select');
            const part = selector && new DOMParser().parseFromString(body, 'text/html').querySelector(selector);
            target.innerHTML = part ? part.innerHTML : body;
        }).catch(() => {});
    }
})();
