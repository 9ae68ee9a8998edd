/*
 * The Windows page: signs in with the Windows account (the browser sends its Negotiate credentials),
 * pairs this Windows user with a Torveto account when no session can be had (the page shows only
 * what the server answers), shows the bound account, lists and adds projects, prepares a project
 * and asks a question as a background job through the project routes with the X-Torveto-Session
 * header, and shows and saves the Ollama connection and the default model.
 */
"use strict";
let session = "", current = null, revision = null;
const $ = id => document.getElementById(id);
const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
// WindowsPairingStatus in the order the server numbers it.
const pairingStates = ["Pending", "Denied", "Expired", "IdentityConflict", "IdentityUnavailable",
  "EntitlementUnavailable", "SignedIn"];
const pairingMessages = {
  Denied: "Párovanie bolo zamietnuté.",
  Expired: "Platnosť kódu vypršala. Začnite párovanie znova.",
  IdentityConflict: "Tento účet Windows je už spárovaný s iným účtom Torveto.",
  IdentityUnavailable: "Účet Torveto sa nepodarilo overiť.",
  EntitlementUnavailable: "Účet Torveto nemá pre toto zariadenie platnú licenciu."
};

async function api(path, options = {}) {
  const headers = { "Content-Type": "application/json", ...(options.headers || {}) };
  if (session) headers["X-Torveto-Session"] = session;
  const response = await fetch(path, { ...options, credentials: "include", headers });
  const text = await response.text();
  let body = null;
  try { body = text ? JSON.parse(text) : null; } catch { body = { error: text }; }
  if (!response.ok) {
    const error = new Error(body?.message || body?.error || `Požiadavka zlyhala (${response.status}).`);
    error.status = response.status;
    throw error;
  }
  return body;
}
const post = (path, body, headers) => api(path, { method: "POST", body: JSON.stringify(body ?? {}), headers });
const show = (element, text, error) => { element.textContent = text ?? ""; element.className = error ? "error" : ""; };
const date = value => value ? new Date(value).toLocaleString("sk-SK") : "";

async function signIn() {
  try {
    session = (await post("/api/windows/login")).token;
  } catch (e) {
    session = "";
    $("app").hidden = true;
    $("signin").hidden = false;
    show($("status"), e.status === 401
      ? "Tento účet Windows ešte nemá prístup. Prihláste sa znova alebo ho spárujte s účtom Torveto." : e.message, true);
    return;
  }
  await enter();
}

async function enter() {
  $("signin").hidden = true;
  $("app").hidden = false;
  show($("status"), "Prihlásené účtom Windows.");
  await Promise.all([loadAccount(), loadProjects(), loadSettings()])
    .catch(e => show($("status"), e.message, true));
}

async function loadAccount() {
  const profile = await api("/api/windows/account");
  const account = profile.account;
  $("account").textContent = [account.displayName || account.email || account.userId, account.email,
    account.plan && `plán ${account.plan}`, account.validUntilUtc && `platný do ${date(account.validUntilUtc)}`,
    `inštalácia ${profile.installation}`].filter(Boolean).join(" · ");
}

async function pair() {
  show($("pairingStatus"), "");
  let attempt;
  try { attempt = await post("/api/windows/pairings"); }
  catch (e) { return show($("pairingStatus"), e.status === 401
    ? "Párovať môže iba používateľ Windows, ktorý aplikáciu spustil." : e.message, true); }
  const link = $("pairingLink");
  link.href = link.textContent = attempt.verificationUri;
  $("pairingCode").textContent = attempt.userCode;
  $("pairingExpiry").textContent = date(attempt.expiresUtc);
  $("pairing").hidden = false;
  show($("pairingStatus"), "Čakám na potvrdenie na stránke Torveto…");
  for (;;) {
    await sleep(Math.max(attempt.intervalSeconds || 5, 1) * 1000);
    let result;
    try { result = await post(`/api/windows/pairings/${attempt.id}/poll`); }
    catch (e) { $("pairing").hidden = true; return show($("pairingStatus"), e.message, true); }
    const state = pairingStates[result.status] ?? result.status;
    if (state === "Pending") continue;
    $("pairing").hidden = true;
    if (state !== "SignedIn") return show($("pairingStatus"), pairingMessages[state] ?? String(state), true);
    session = result.sessionToken;
    show($("pairingStatus"), "");
    return enter();
  }
}

async function loadProjects() {
  const list = $("projects");
  list.replaceChildren();
  for (const project of await api("/api/projects")) {
    const item = document.createElement("li");
    item.textContent = `${project.name} — ${project.folder}`;
    const open = document.createElement("button");
    open.textContent = "Otvoriť";
    open.onclick = () => openProject(project).catch(e => show($("status"), e.message, true));
    item.append(open);
    list.append(item);
  }
}

async function openProject(project) {
  current = project;
  $("project").hidden = false;
  $("projectName").textContent = project.name;
  $("answer").replaceChildren();
  show($("job"), "");
  try {
    const detail = await api(`/api/projects/${project.id}`);
    show($("projectInfo"), `Pripravené dokumenty: ${detail.preparedDocuments}, pasáže: ${detail.passages}` +
      (detail.initialization?.initialized ? "" : " — dokumenty treba pripraviť."));
  } catch (e) { show($("projectInfo"), e.message, true); }
}

async function follow(job) {
  while (!["completed", "failed", "cancelled"].includes(job.status)) {
    show($("job"), job.message);
    await sleep(1000);
    job = await api(`/api/projects/${current.id}/jobs/${job.id}`);
  }
  show($("job"), job.message, job.status !== "completed");
  return job;
}

function render(answer) {
  const box = $("answer");
  box.replaceChildren();
  const sources = Object.fromEntries(answer.sources.map(source => [source.id, source]));
  if (answer.statements.length === 0) box.textContent = `Bez odpovede (${answer.status}).`;
  for (const statement of answer.statements) {
    const part = document.createElement("div");
    part.className = "statement";
    part.append(statement.text);
    const evidence = statement.evidence?.length ? statement.evidence
      : statement.sourceIds.map(id => ({ sourceId: id, text: sources[id]?.passage.text ?? "" }));
    for (const item of evidence) {
      const quote = document.createElement("blockquote");
      quote.textContent = item.text;
      const source = document.createElement("div");
      source.className = "source";
      const passage = sources[item.sourceId]?.passage;
      source.textContent = passage ? `${passage.relativePath}, riadky ${passage.startLine}–${passage.endLine}` : item.sourceId;
      quote.append(source);
      part.append(quote);
    }
    box.append(part);
  }
}

async function loadSettings() {
  const status = await api("/api/ollama");
  const profile = status.profile;
  revision = profile.revision;
  show($("ollamaInfo"), `Ollama ${status.running ? "beží" : "nebeží"}` +
    (status.diagnostic.version ? ` (verzia ${status.diagnostic.version})` : "") +
    `, modelov: ${status.modelCount ?? 0}, predvolený model: ${status.defaultModel || "žiadny"}` +
    (profile.locked ? " — nastavenia môže meniť iba používateľ, ktorý aplikáciu spustil." : ""));
  const form = $("ollama");
  form.mode.value = profile.mode;
  form.url.value = profile.url ?? "";
  for (const field of form.elements) field.disabled = profile.locked;
  const models = await api("/api/models").catch(e => { show($("settingsStatus"), e.message, true); return []; });
  for (const select of document.querySelectorAll(".models")) {
    select.replaceChildren(...models.map(name => new Option(name, name, false, name === status.defaultModel)));
  }
}

$("login").onclick = signIn;
$("pair").onclick = pair;

$("logout").onclick = async () => {
  try { await post("/api/windows/logout"); } catch (e) { return show($("status"), e.message, true); }
  session = "";
  current = null;
  $("project").hidden = $("app").hidden = true;
  $("signin").hidden = false;
  show($("status"), "Odhlásené.");
};

$("choose").onclick = async () => {
  try {
    const chosen = await post("/api/windows/projects/choose-folder");
    if (chosen) $("add").folder.value = chosen.folder;
  } catch (e) { show($("status"), e.message, true); }
};

$("add").onsubmit = async event => {
  event.preventDefault();
  const form = new FormData(event.target);
  try {
    const project = await post("/api/projects", { folder: form.get("folder"), name: form.get("name") || null });
    event.target.reset();
    await loadProjects();
    await openProject(project);
  } catch (e) { show($("status"), e.message, true); }
};

$("prepare").onclick = async () => {
  try {
    const job = await follow(await post(`/api/projects/${current.id}/preparation`));
    await openProject(current);
    show($("job"), job.message, job.status !== "completed");
  } catch (e) { show($("job"), e.message, true); }
};

$("ask").onsubmit = async event => {
  event.preventDefault();
  const form = new FormData(event.target);
  try {
    const job = await follow(await post(`/api/projects/${current.id}/jobs`,
      { question: form.get("question"), model: form.get("model") || "" },
      revision === null ? {} : { "X-Torveto-Ollama-Revision": String(revision) }));
    if (job.result) render(job.result.answer);
  } catch (e) { show($("job"), e.message, true); }
};

$("ollama").onsubmit = async event => {
  event.preventDefault();
  const form = event.target;
  try {
    await post("/api/windows/settings/ollama", { mode: form.mode.value, url: form.url.value || null,
      token: form.token.value || null, expectedRevision: revision, officeConsent: form.officeConsent.checked });
    form.token.value = "";
    await loadSettings();
    show($("settingsStatus"), "Nastavenie Ollamy je uložené.");
  } catch (e) { show($("settingsStatus"), e.message, true); }
};

$("defaultModel").onsubmit = async event => {
  event.preventDefault();
  try {
    const saved = await post("/api/windows/settings/default-model", { model: event.target.model.value });
    await loadSettings();
    show($("settingsStatus"), `Predvolený model: ${saved.model}`);
  } catch (e) { show($("settingsStatus"), e.message, true); }
};

signIn();
