'use strict';
// The practice page: plain calls to the /ielts/api endpoints, with the page's antiforgery token on every unsafe verb.
(function () {
    const $ = id => document.getElementById(id);
    const token = document.querySelector('meta[name="csrf-token"]').content;
    const api = path => '/ielts/api/' + path;
    let boot = null, profile = null, revision = 0, task = null, shownAt = Date.now();

    function show(text) { $('status').textContent = text; }
    function json(value) { return typeof value === 'string' ? value : JSON.stringify(value, null, 2); }

    async function call(method, url, body) {
        const headers = { 'Accept': 'application/json' };
        if (method !== 'GET') headers['X-CSRF-TOKEN'] = token;
        if (body !== undefined) headers['Content-Type'] = 'application/json';
        const res = await fetch(url, { method, headers, credentials: 'same-origin',
            body: body === undefined ? undefined : JSON.stringify(body) });
        const text = await res.text();
        let data = text;
        try { data = text ? JSON.parse(text) : null; } catch { /* Markdown or plain text stays text */ }
        if (!res.ok) {
            const message = data && data.error ? data.error : (typeof data === 'string' && data ? data : res.statusText);
            throw new Error(res.status + ': ' + message);
        }
        return data;
    }

    // Runs one user action and shows its failure instead of losing it.
    function on(id, event, action) {
        $(id).addEventListener(event, async () => {
            try { await action(); } catch (e) { show(e.message); }
        });
    }

    function fill(select, pairs, blank) {
        select.replaceChildren();
        if (blank !== undefined) select.append(new Option(blank, ''));
        for (const [value, label] of pairs) select.append(new Option(label, value));
    }

    function profileId() {
        const id = $('profiles').value;
        if (!id) throw new Error('Choose or create a profile first.');
        return id;
    }

    function needTask() {
        if (!task) throw new Error('Open or choose a task first.');
        return task;
    }

    function expand(path) {
        return path.replace('{id}', $('profiles').value).replace('{task}', task ? task.id : '');
    }

    async function loadBootstrap(select) {
        boot = await call('GET', api('bootstrap'));
        fill($('profiles'), boot.profiles.map(p => [p.id, p.name]));
        if (select) $('profiles').value = select;
        const content = boot.content;
        fill($('item'), content.items.map(q => [q.id, q.title + ' (' + q.format + ', ' + q.role + ')']), 'Any item');
        fill($('target'), content.lessons.map(r => [r.id, r.title]), 'Any target');
        fill($('form'), content.forms.map(f => [f.id, f.title || f.id]), 'No form');
        const c = boot.capabilities;
        $('capabilities').textContent = 'AI coach ' + (boot.ai.available ? 'available' : 'offline') +
            ' · may correct: ' + c.canCorrect + ' · may author: ' + c.canAuthor;
        await loadProfile();
    }

    async function loadProfile() {
        profile = null;
        $('tasks').replaceChildren();
        $('profile-info').textContent = '';
        if (!$('profiles').value) return;
        profile = await call('GET', api('profiles/' + $('profiles').value));
        revision = profile.profile.revision;
        $('profile-info').textContent = profile.profile.name + ' · revision ' + revision +
            ' · hint balance ' + profile.hintBalance + ' · pending judgments ' + profile.pendingJudgments;
        for (const t of profile.tasks.slice().reverse()) {
            const li = document.createElement('li');
            const button = document.createElement('button');
            button.type = 'button';
            button.textContent = t.item.title + ' (' + t.mode + ', ' + t.state + ')';
            button.addEventListener('click', () => showTask(t.id).catch(e => show(e.message)));
            li.append(button);
            $('tasks').append(li);
        }
    }

    // One command: a fresh operation identity, the profile revision last read, and the payload as JSON text.
    async function command(action, payload) {
        const id = profileId();
        const body = { operationId: crypto.randomUUID(), expectedRevision: revision, action,
            payload: typeof payload === 'string' ? payload : JSON.stringify(payload) };
        const result = await call('POST', api('profiles/' + id + '/commands'), body);
        if (typeof result.revision === 'number') revision = result.revision;
        $('out').textContent = json(result);
        show(result.message);
        if (result.undo) {
            // The receipt's undo is left ready to send: a correction's as undo-assessment, others under their own action.
            $('action').value = action === 'correct' ? 'undo-assessment' : action;
            $('payload').value = result.undo;
        }
        await loadProfile();
        return result;
    }

    async function showTask(taskId) {
        task = await call('GET', api('profiles/' + profileId() + '/tasks/' + taskId));
        shownAt = Date.now();
        const item = task.item;
        const draft = task.draftJson ? JSON.parse(task.draftJson) : {};
        const box = $('task');
        box.replaceChildren();
        const title = document.createElement('h3');
        title.textContent = item.title;
        box.append(title);
        for (const text of [item.passageTitle, item.passage, item.sourceData]) {
            if (!text) continue;
            const p = document.createElement('p');
            p.className = 'passage';
            p.textContent = text;
            box.append(p);
        }
        for (const part of item.parts) box.append(partView(part, draft[part.id] || ''));
        $('task-info').textContent = 'State ' + task.state + ' · mode ' + task.mode + ' · task revision ' + task.revision +
            ' · session ' + task.sessionId;
        $('feedback').textContent = json({ score: task.score, assessments: task.assessments,
            feedback: item.parts.map(p => ({ part: p.id, learnerFeedback: p.learnerFeedback, explanation: p.internalFeedback })) });
    }

    function partView(part, value) {
        const set = document.createElement('fieldset');
        const legend = document.createElement('legend');
        legend.textContent = part.id + (part.solved ? ' (submitted)' : '');
        const prompt = document.createElement('p');
        prompt.textContent = part.prompt;
        let input;
        if (part.options && part.options.length) {
            input = document.createElement('select');
            fill(input, part.options.map(o => [o, o]), '');
        } else {
            input = document.createElement('textarea');
            input.rows = 3;
        }
        input.className = 'answer';
        input.dataset.part = part.id;
        input.dataset.solved = part.solved ? '1' : '';
        input.value = value;
        set.append(legend, prompt, input);
        for (const help of part.help || []) {
            const button = document.createElement('button');
            button.type = 'button';
            button.textContent = 'Help: ' + help.kind + (help.free ? ' (free)' : help.covered ? ' (uses a hint)' : '') +
                (help.exposed ? ' (opened)' : '');
            button.addEventListener('click', () => openHelp(part.id, help.id).catch(e => show(e.message)));
            set.append(button);
        }
        return set;
    }

    async function openHelp(partId, assetId) {
        const result = await command('help', { taskId: needTask().id, partId, assetId });
        $('help-out').textContent = json(result.data);
    }

    // Answers typed on the page by part id; submit leaves out parts already submitted.
    function answers(unsolvedOnly) {
        const result = {};
        for (const input of document.querySelectorAll('#task .answer')) {
            if (input.value === '' || (unsolvedOnly && input.dataset.solved)) continue;
            result[input.dataset.part] = input.value;
        }
        return result;
    }

    function seconds() { return Math.round((Date.now() - shownAt) / 1000); }

    on('refresh', 'click', () => loadBootstrap($('profiles').value));
    on('profiles', 'change', loadProfile);
    on('create', 'click', async () => {
        const created = await call('POST', api('profiles'), { name: $('new-name').value, operationId: crypto.randomUUID() });
        $('new-name').value = '';
        show('Profile created.');
        await loadBootstrap(created && (created.id || (created.value && created.value.id)));
    });
    on('open', 'click', async () => {
        const payload = { mode: $('mode').value };
        if ($('item').value) payload.itemId = $('item').value;
        if ($('target').value) payload.targetId = $('target').value;
        if ($('form').value) payload.formId = $('form').value;
        const result = await command('open-task', payload);
        if (result.taskId) await showTask(result.taskId);
    });
    on('draft', 'click', async () => {
        const t = needTask();
        await command('draft', { taskId: t.id, revision: t.revision, answers: answers(false) });
        await showTask(t.id);
    });
    on('submit', 'click', async () => {
        const t = needTask();
        await command('submit', { taskId: t.id, answers: answers(true), activeSeconds: seconds() });
        await showTask(t.id);
    });
    on('skip', 'click', async () => {
        const t = needTask();
        await command('skip-task', { taskId: t.id, revision: t.revision, activeSeconds: seconds() });
        await showTask(t.id);
    });
    on('resume', 'click', async () => {
        const result = await command('resume-task', { taskId: needTask().id });
        await showTask(result.taskId || task.id);
    });
    on('close', 'click', async () => {
        const t = needTask();
        await command('close-task', JSON.stringify(t.id));
        await showTask(t.id);
    });
    on('end-session', 'click', async () => {
        const t = needTask();
        await command('end-session', JSON.stringify(t.sessionId));
        await showTask(t.id);
    });
    on('action', 'change', () => {
        // Settings take the whole settings document: start from the saved one.
        if ($('action').value === 'settings' && !$('payload').value && profile) $('payload').value = profile.profile.settingsJson;
    });
    on('send', 'click', () => command($('action').value.trim(), $('payload').value));
    on('open-report', 'click', async () => {
        const data = await call('GET', api(expand($('report').value)));
        $('report-out').textContent = data && typeof data.markdown === 'string' ? data.markdown : json(data);
    });
    on('req-send', 'click', async () => {
        const text = $('req-body').value.trim();
        const data = await call($('req-method').value, api(expand($('req-path').value.trim())), text ? JSON.parse(text) : undefined);
        $('req-out').textContent = json(data);
    });
    on('shutdown', 'click', async () => {
        const result = await call('POST', '/local/shutdown');
        show(result.message);
        for (const button of document.querySelectorAll('button')) button.disabled = true;
    });

    loadBootstrap().catch(e => show(e.message));
})();
