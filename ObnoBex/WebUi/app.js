// The launcher's page: sends { action, value } to LauncherController.Handle and shows what it posts.
const send = (action, value) => window.chrome.webview.postMessage({ action, value });
const $ = id => document.getElementById(id);
const show = (id, visible) => { $(id).hidden = !visible; };

document.querySelectorAll('[data-action]').forEach(b => b.addEventListener('click', () => send(b.dataset.action)));
$('titlebar').addEventListener('mousedown', e => { if (e.target.tagName !== 'BUTTON') send('drag'); });
$('setup-install').addEventListener('click', () => send('setupInstall', { desktop: $('setup-desktop').checked }));

const stageText = {
  starting: 'Запускаємо гру…',
  rockstar: 'Запускається Rockstar Games Launcher…',
  game: 'Запускається GTA V…',
  done: 'Ви в грі. Приємної гри!',
  cancelled: 'Скасовано.',
};
const busyStages = ['sync', 'download', 'launcherUpdate', 'starting', 'gamedata', 'rockstar', 'game', 'connect', 'resources'];

let signedIn = false;
let busy = false;
function updateButtons() {
  document.querySelectorAll('[data-action="play"], [data-action="editor"]').forEach(b => { b.disabled = busy || !signedIn; });
  document.querySelector('[data-action="repair"]').disabled = busy;
  show('cancel-launch', busy);
}

function notice(text) {
  $('notice').textContent = text;
  show('notice', true);
  clearTimeout(notice.timer);
  notice.timer = setTimeout(() => show('notice', false), 5000);
}

const handlers = {
  info(m) {
    $('version').textContent = 'v' + m.version;
    $('server-address').textContent = m.server;
    $('links').replaceChildren(...m.links.map(key => {
      const b = document.createElement('button');
      b.textContent = { site: 'Сайт', discord: 'Discord', rules: 'Правила' }[key] ?? key;
      b.addEventListener('click', () => send('openLink', key));
      return b;
    }));
  },
  auth(m) {
    signedIn = m.state === 'signedIn';
    const modes = { connecting: 'Шукаємо Discord…', discord: 'Підтвердіть вхід у Discord.', browser: 'Підтвердіть вхід у браузері.' };
    $('auth-text').textContent = {
      signedIn: 'Ви увійшли як ' + (m.user?.name ?? 'гравець'),
      signedOut: 'Увійдіть, щоб грати.',
      checking: 'Перевіряємо вхід…',
      signingIn: modes[m.mode] ?? 'Входимо…',
    }[m.state] ?? m.state;
    $('auth-message').textContent = m.message ?? '';
    show('login', m.state === 'signedOut');
    show('cancel-login', m.state === 'signingIn');
    show('logout', signedIn);
    updateButtons();
  },
  server(m) {
    $('server-state').textContent = m.online ? `онлайн, ${m.players} / ${m.max} гравців` : 'недоступний';
  },
  news(m) {
    $('news-items').replaceChildren(...m.items.map(n => {
      const item = document.createElement('article');
      item.className = 'news-item';
      if (n.image) { const img = document.createElement('img'); img.src = n.image; item.append(img); }
      const title = document.createElement('h3');
      title.textContent = n.title;
      const text = document.createElement('p');
      text.textContent = n.text ?? '';
      const date = document.createElement('small');
      date.className = 'muted';
      date.textContent = n.date ?? '';
      item.append(title, text, date);
      return item;
    }));
  },
  launch(m) {
    busy = busyStages.includes(m.stage);
    $('launch-message').textContent = m.message ?? stageText[m.stage] ?? '';
    $('launch-message').className = m.stage === 'failed' ? 'error' : '';
    $('launch-detail').textContent = m.detail ?? '';
    show('launch-progress', m.percent != null && busy);
    if (m.percent != null) $('launch-progress').value = m.percent;
    updateButtons();
  },
  setup(m) {
    show('setup', m.state !== 'done');
    if (m.state === 'done') return;
    const installing = m.state === 'installing';
    $('setup-target').textContent = m.target;
    $('setup-space').textContent = m.sizing ? 'Рахуємо, скільки місця потрібно…'
      : `Диск ${m.drive}: вільно ${m.free ?? '?'} ГБ` + (m.needed != null ? `, потрібно ${m.needed} ГБ` : '')
        + (m.shortfall ? ' — замало місця, оберіть інший диск.' : '');
    $('setup-copy').textContent = m.installed ? 'У цій папці вже є файли гри — вони лишаться.'
      : m.copying != null ? `Файли гри (${m.copying} ГБ) буде перенесено сюди.` : '';
    $('setup-error').textContent = m.error ?? '';
    show('setup-progress', m.progress != null);
    if (m.progress != null) $('setup-progress').value = m.progress;
    $('setup-install').disabled = installing || m.sizing || m.shortfall;
    $('setup-install').textContent = installing ? 'Встановлюємо…' : 'Встановити';
    show('setup-cancel', m.canCancel);
  },
  diagnostics(m) {
    const names = {
      launcherVersion: 'Лаунчер', clientVersion: 'Файли гри', clientPath: 'Папка гри', gtaPath: 'GTA V',
      server: 'Сервер', account: 'Обліковий запис', freeGb: 'Вільно, ГБ', os: 'Система', logFile: 'Журнал', installed: 'Встановлено',
    };
    $('diagnostics').replaceChildren(...Object.entries(m.data).flatMap(([key, value]) => {
      const dt = document.createElement('dt');
      dt.textContent = names[key] ?? key;
      const dd = document.createElement('dd');
      dd.textContent = value === true ? 'так' : value === false ? 'ні' : value ?? 'не знайдено';
      return [dt, dd];
    }));
  },
  notice(m) { notice(m.message); },
};

window.chrome.webview.addEventListener('message', e => handlers[e.data.type]?.(e.data));
updateButtons();
send('ready');
