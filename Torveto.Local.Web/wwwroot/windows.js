/*
 * The Windows page: signs in with the Windows account (the browser sends its Negotiate credentials),
 * pairs this Windows user with a Torveto account when no session can be had (the page shows only
 * what the server answers), shows the bound account, lists and adds projects, prepares a project
 * and asks a question as a background job through the project routes with the X-Torveto-Session
 * header, and shows and saves the Ollama connection and the default model. The project part
 * (projects, preparation, questions, answers) is app.js, loaded before this file. The sections
 * below them call the other Windows routes: the open project's folder and its cloud history,
 * answers, questions, jobs, research and online project link; the court portal (sign-in, cases,
 * documents, offline store, archives, projects from cases); the ESS export and its root folder;
 * the Ollama test, installation and models; updates; the account's devices and the session.
 * Every answer is shown as a table or as "name: value" lines, every error with its own message.
 */
"use strict";
let revision = null;
askHeaders = () => revision === null ? {} : { "X-Torveto-Ollama-Revision": String(revision) };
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

const date = value => value ? new Date(value).toLocaleString("sk-SK") : "";

async function signIn() {
  try {
    authHeaders = { "X-Torveto-Session": (await post("/api/windows/login")).token };
  } catch (e) {
    authHeaders = {};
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
  markReady();
  await Promise.all([loadAccount(), loadProjects(), loadSettings(), loadEssRoot()])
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
    authHeaders = { "X-Torveto-Session": result.sessionToken };
    show($("pairingStatus"), "");
    return enter();
  }
}

async function loadSettings() {
  const status = await api("/api/ollama");
  const profile = status.profile;
  revision = profile.revision;
  show($("ollamaInfo"), `Ollama ${status.running ? "beží" : "nebeží"}` +
    (status.diagnostic.version ? ` (verzia ${status.diagnostic.version})` : "") +
    `, modelov: ${status.modelCount ?? 0}, predvolený model: ${status.defaultModel || "žiadny"}` +
    (profile.hasToken ? ", prístupový token je uložený" : "") +
    (profile.locked ? " — nastavenia môže meniť iba používateľ, ktorý aplikáciu spustil." : ""));
  const form = $("ollama");
  form.mode.value = profile.mode;
  form.url.value = profile.url ?? "";
  form.port.value = profile.mode === "local" && profile.url ? new URL(profile.url).port : "";
  form.clearToken.checked = false;
  for (const field of form.elements) field.disabled = profile.locked;
  const models = await api("/api/models").catch(e => { show($("settingsStatus"), e.message, true); return []; });
  for (const select of document.querySelectorAll(".models")) {
    select.replaceChildren(...models.map(name => new Option(name, name, false, name === status.defaultModel)));
  }
}

$("login").onclick = signIn;
$("pair").onclick = pair;

/** Ends the session through the route (logout, logout with the cloud connection, retire). */
const endSession = (path, message) => async () => {
  try { await post(path); } catch (e) { return show($("status"), e.message, true); }
  authHeaders = {};
  current = null;
  $("project").hidden = $("app").hidden = $("work").hidden = true;
  $("signin").hidden = false;
  show($("status"), message);
};
$("logout").onclick = endSession("/api/windows/logout", "Odhlásené.");
$("logoutProfile").onclick = endSession("/api/logout-profile", "Odhlásené aj z cloudu.");

$("choose").onclick = async () => {
  try {
    const chosen = await post("/api/windows/projects/choose-folder");
    if (chosen) $("add").folder.value = chosen.folder;
  } catch (e) { show($("status"), e.message, true); }
};

$("ollama").onsubmit = async event => {
  event.preventDefault();
  const form = event.target;
  try {
    await post("/api/windows/settings/ollama", ollamaForm());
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

// Readable names of the answers' fields; other fields keep their own name.
const labels = { id: "ID", name: "Názov", number: "Spisová značka", subject: "Predmet", courtName: "Súd",
  court: "Súd", filed: "Podané", documentCount: "Dokumenty", author: "Autor", registered: "Zaevidované",
  format: "Formát", type: "Druh", size: "Veľkosť", sizeBytes: "Veľkosť", fileName: "Súbor", folder: "Priečinok",
  model: "Model", status: "Stav", state: "Stav", message: "Správa", title: "Názov", label: "Označenie",
  createdAtUtc: "Vytvorené", updatedUtc: "Zmenené", archived: "Archivované", essLabel: "Spis" };
const text = value => value == null ? "" : /^\d{4}-\d\d-\d\dT/.test(value) ? date(value) : Array.isArray(value) ? value.map(text).join("; ")
  : typeof value === "object" ? Object.entries(value).filter(([, item]) => item != null && typeof item !== "object")
    .map(([key, item]) => `${labels[key] ?? key}: ${item}`).join(", ") : String(value);
const button = (label, action) => Object.assign(document.createElement("button"),
  { type: "button", textContent: label, onclick: action });

/** A table for a list of records (with a button per action on each row), else "name: value" lines. */
function view(value, actions = []) {
  if (Array.isArray(value) && value.length && typeof value[0] === "object") {
    const table = document.createElement("table");
    const keys = [...new Set(value.flatMap(Object.keys))];
    const head = table.insertRow();
    for (const key of keys) head.append(Object.assign(document.createElement("th"), { textContent: labels[key] ?? key }));
    for (const item of value) {
      const row = table.insertRow();
      for (const key of keys) row.insertCell().textContent = text(item[key]);
      if (actions.length) row.insertCell().append(...actions.filter(([, , when]) => !when || when(item))
        .map(([label, action]) => button(label, () => action(item))));
    }
    return table;
  }
  if (Array.isArray(value)) return document.createTextNode(value.length ? value.map(text).join(", ") : "Prázdny zoznam.");
  if (value && typeof value === "object") {
    const list = document.createElement("dl");
    for (const [key, item] of Object.entries(value)) {
      const term = Object.assign(document.createElement("dt"), { textContent: labels[key] ?? key });
      const detail = document.createElement("dd");
      detail.append(item == null ? "—" : view(item));
      list.append(term, detail);
    }
    return list;
  }
  return document.createTextNode(value == null ? "Hotovo." : text(value));
}

/** Runs one call and shows its answer (or its error message) in the box. */
async function run(box, work, actions) {
  show($(box), "Pracujem…");
  try {
    const value = await work();
    $(box).className = "";
    $(box).replaceChildren(value instanceof Node ? value : view(value, actions));
    return value;
  } catch (e) { show($(box), e.message, true); }
}

/** Opens a file route in a new tab (the session header rules out a plain link). */
async function openFile(path) {
  const response = await fetch(path, { headers: authHeaders });
  if (!response.ok) {
    const body = await response.json().catch(() => ({}));
    throw new Error(body.message || body.error || body.detail || `Súbor sa nepodarilo otvoriť (${response.status}).`);
  }
  const link = document.createElement("a");
  link.href = URL.createObjectURL(await response.blob());
  link.target = "_blank";
  const disposition = response.headers.get("Content-Disposition") ?? "";
  const encoded = /filename\*=UTF-8''([^;]+)/i.exec(disposition);
  link.download = encoded ? decodeURIComponent(encoded[1]) : /filename="?([^";]+)/i.exec(disposition)?.[1] ?? "";
  link.click();
  setTimeout(() => URL.revokeObjectURL(link.href), 60000);
}
const fileAction = (box, path) => () => openFile(path).catch(e => show($(box), e.message, true));

// The open project: its folder and its cloud history, answers, questions, jobs and research.
const project = () => {
  if (!current) throw new Error("Najprv otvorte projekt.");
  return `/api/projects/${current.id}`;
};
const cloud = (work, actions) => run("cloudOut", work, actions);
$("openFolder").onclick = () => cloud(() => post(`${project()}/open-folder`));
$("cloudResolve").onclick = () => cloud(() => post(`${project()}/cloud-project/resolve`));
async function cloudProjects(after) {
  let next = null;
  await cloud(async () => {
    const page = await api(`${project()}/cloud-projects${after ? `?after=${encodeURIComponent(after)}` : ""}`);
    next = page.nextCursor;
    return page.projects;
  }, [["Prepojiť", item => prepareCloud(item.projectId)]]);
  if (next) $("cloudOut").append(button("Ďalšie", () => cloudProjects(next)));
}
$("cloudProjects").onclick = () => cloudProjects();
async function prepareCloud(projectId) {
  const preview = await cloud(() => post(`${project()}/cloud-project/prepare`, { projectId: projectId ?? null }));
  if (preview?.previewId) $("cloudOut").append(button("Potvrdiť prepojenie",
    () => cloud(() => post(`${project()}/cloud-project/confirm`, { previewId: preview.previewId }))));
}
$("cloudPrepare").onclick = () => prepareCloud(null);
const thread = item => `${project()}/cloud-history/${encodeURIComponent(item.threadId)}`;
async function cloudHistory(after) {
  const query = new URLSearchParams({ archived: $("cloudArchived").checked });
  if (after) query.set("after", after);
  let next = null;
  await cloud(async () => {
    const page = await api(`${project()}/cloud-history?${query}`);
    next = page.nextCursor;
    return page.threads;
  }, [["Otvoriť", item => cloud(() => api(thread(item)))],
    ["Celý projekt", item => cloud(() => api(`${thread(item)}/documents`, { method: "PATCH", body: JSON.stringify({ documents: null }) }))],
    ["Archivovať", item => cloud(() => post(`${thread(item)}/state/archive`)), item => !item.archived],
    ["Obnoviť", item => cloud(() => post(`${thread(item)}/state/restore`)), item => item.archived],
    ["Zmazať", item => confirm("Zmazať tento chat?") && cloud(() => post(`${thread(item)}/state/delete`))],
    ["Aktívna úloha", item => cloud(() => api(`${project()}/cloud-jobs/${item.chatId}/active`))]]);
  if (next) $("cloudOut").append(button("Ďalšie", () => cloudHistory(next)));
}
$("cloudHistory").onclick = () => cloudHistory();
$("cloudAnswers").onclick = () => cloud(() => api(`${project()}/cloud-answers`));
const cloudJob = item => `${project()}/cloud-jobs/${item.chatId}/${item.job.turnId}`;
$("cloudJobs").onclick = () => cloud(() => api(`${project()}/cloud-jobs`), [
  ["Stav", item => cloud(() => api(cloudJob(item)))],
  ["Obnoviť", item => cloud(() => post(`${cloudJob(item)}/recover`)), item => item.job.recoverable]]);
$("researchPlan").onclick = () => cloud(() => post(`${project()}/cloud-research/plan`, {}));
$("researchStart").onclick = () => cloud(() => post(`${project()}/cloud-research/jobs`, {}));
$("cloudAsk").onsubmit = async event => {
  event.preventDefault();
  const turn = { chatId: crypto.randomUUID(), turnId: crypto.randomUUID() };
  const answer = await cloud(() => post(`${project()}/cloud-answers`, { ...turn, previousResponseId: null,
    question: event.target.question.value, documents: [] }));
  if (!answer) return;
  const job = `${project()}/cloud-jobs/${turn.chatId}/${turn.turnId}`;
  $("cloudTurn").replaceChildren("Posledná otázka: ", button("Stav úlohy", () => cloud(() => api(job))),
    button("Obnoviť úlohu", () => cloud(() => post(`${job}/recover`))));
};

// The court portal: sign-in in the background browser, cases and documents read from the portal
// into the local ESS store, and that store offline.
const justice = "/api/windows/justice";
const justiceOut = (work, actions) => run("justiceOut", work, actions);
// EssAccessMode in the order the server numbers it.
const essModes = ["ESS nie je povolené", "iba prvá strana (skúšobný režim)", "plný prístup"];
$("justiceAccess").onclick = () => justiceOut(() => api(`${justice}/access`).then(access =>
  ({ "Prístup k ESS": essModes[access.mode] ?? access.mode, "Prihlásený v Justice": access.user?.name ?? "nie" })));
$("justiceStatus").onclick = () => justiceOut(() => api(`${justice}/status`));
$("justiceLogout").onclick = () => justiceOut(() => post(`${justice}/logout`));
$("justiceLogin").onclick = () => justiceOut(async () => {
  let state = await post(`${justice}/login`);
  while (state.state === "pending") {
    show($("justiceInfo"), state.message ?? "Prihlasovanie do Justice prebieha v prehliadači…");
    await sleep(2000);
    state = await api(`${justice}/status`);
  }
  show($("justiceInfo"), state.state === "ready" ? `Prihlásené do Justice: ${state.name}` : state.message, state.state !== "ready");
  return state;
});
/** Shows the progress of a portal listing while the listing runs. */
async function withProgress(query, work) {
  let done = false;
  const listing = work().finally(() => { done = true; });
  while (!done) {
    const progress = await api(`${justice}/progress?${query}`).catch(() => null);
    if (progress && !done) show($("justiceInfo"), `Načítavam stranu ${progress.page}` +
      (progress.totalPages ? ` z ${progress.totalPages}` : "") + `, načítané položky: ${progress.loaded}`);
    await Promise.race([listing.catch(() => {}), sleep(1000)]);
  }
  show($("justiceInfo"), "");
  return listing;
}
const createdProject = async created => { await loadProjects(); return { ...created, message: "Projekt je vytvorený." }; };
$("justiceCases").onclick = () => justiceOut(() => withProgress("kind=cases", () => api(`${justice}/cases`))
  .then(list => list.items), [
  ["Dokumenty", item => portalDocuments(item.id)],
  ["Vytvoriť projekt", item => justiceOut(() => post(`${justice}/cases/${item.id}/project`).then(createdProject))]]);
function portalDocuments(caseId) {
  const path = `${justice}/cases/${caseId}/documents`;
  const entry = item => `${path}/${encodeURIComponent(item.id)}`;
  return justiceOut(() => withProgress(`kind=documents&caseId=${caseId}`, () => api(path)).then(list => list.documents), [
    ["Stiahnuť", item => justiceOut(() => post(`${entry(item)}/download`))],
    ["Originál", item => fileAction("justiceOut", `${entry(item)}/original`)()]]);
}
const offline = `${justice}/offline/accounts`;
$("offlineAccounts").onclick = () => justiceOut(() => api(offline).then(list => list.accounts),
  [["Spisy", account => offlineCases(account.id)]]);
function offlineCases(justiceId) {
  const cases = `${offline}/${justiceId}/cases`;
  return justiceOut(() => api(cases).then(list => list.cases), [
    ["Dokumenty", item => offlineDocuments(`${cases}/${item.id}`)],
    ["Vytvoriť projekt", item => justiceOut(() => post(`${cases}/${item.id}/project`).then(createdProject))],
    ["Otvoriť priečinok", item => justiceOut(() => post(`${cases}/${item.id}/open-folder`))]]);
}
function offlineDocuments(casePath) {
  const entry = item => `${casePath}/documents/${encodeURIComponent(item.id)}`;
  return justiceOut(() => api(`${casePath}/documents`).then(list => list.documents.documents), [
    ["Originál", item => fileAction("justiceOut", `${entry(item)}/original`)()],
    ["Pripraviť archív", item => justiceOut(() => post(`${entry(item)}/archive/prepare`))],
    ["Obsah archívu", item => justiceOut(async () => {
      const archive = await api(`${entry(item)}/archive`);
      show($("justiceInfo"), archive.warning);
      return archive.entries;
    }, [["Otvoriť", part => fileAction("justiceOut", `${entry(item)}/archive/${part.id}`)()]])]]);
}

// The ESS export: its root folder (settings of the Windows user who runs the application), its
// state, cases and documents, the link of a case to a workspace project, and those projects.
const ess = "/api/windows/ess";
const essOut = (work, actions) => run("essOut", work, actions);
async function loadEssRoot() {
  const root = await api("/api/windows/settings/ess-root").catch(e => { show($("essInfo"), e.message, true); return null; });
  if (root) $("essRoot").folder.value = root.folder ?? "";
}
$("essChoose").onclick = async () => {
  try {
    const chosen = await post("/api/windows/settings/ess-root/choose-folder");
    if (chosen) $("essRoot").folder.value = chosen.folder;
  } catch (e) { show($("essInfo"), e.message, true); }
};
$("essRoot").onsubmit = async event => {
  event.preventDefault();
  try {
    const saved = await post("/api/windows/settings/ess-root", { folder: event.target.folder.value });
    show($("essInfo"), `Priečinok exportu ESS: ${saved.folder}`);
  } catch (e) { show($("essInfo"), e.message, true); }
};
$("essStatus").onclick = () => essOut(() => api(`${ess}/status`));
$("essAccess").onclick = () => essOut(() => api(`${ess}/access`).then(() => "Nárok ESS je platný."));
$("essCases").onclick = () => essOut(() => api(`${ess}/cases`).then(list => list.hasExport ? list.cases
  : "V priečinku sa nenašiel export ESS."), [["Dokumenty", item => essDocuments(item.id)]]);
function essDocuments(caseId) {
  const path = `${ess}/cases/${encodeURIComponent(caseId)}`;
  return essOut(async () => {
    const detail = await api(`${path}/documents`);
    const box = document.createElement("div");
    if (detail.link) box.append(`Spis je prepojený s projektom ${detail.link.label} (${detail.link.projectId}).`);
    else box.append(button("Vytvoriť projekt so spisom", () => essOut(() => post(`${path}/project`, { projectId: null }))), " ");
    if (!detail.link && detail.targets.length) {
      const select = document.createElement("select");
      select.append(...detail.targets.map(id => new Option(id, id)));
      box.append("Prepojiť s projektom ", select, button("Prepojiť",
        () => essOut(() => post(`${path}/project`, { projectId: select.value }))));
    }
    box.append(detail.hasDocumentList ? view(detail.documents, [["Originál", item => fileAction("essOut",
      `${path}/documents/${encodeURIComponent(item.id)}/original`)(), item => item.id]]) : " Spis nemá zoznam dokumentov.");
    return box;
  });
}
$("essProjects").onclick = () => essOut(() => api("/api/windows/projects"), [
  ["Prehľad", item => essOut(() => api(`/api/windows/projects/${item.id}/ess`).then(detail => ({
    spis: detail.link.label, dokumenty: detail.inventory.export.documents.map(doc => doc.name) }))), item => item.essLabel],
  ["Hľadať", item => essSearch(item.id), item => item.essLabel],
  ["Prístup", item => essOut(() => api(`/api/windows/projects/${item.id}/ess/access`).then(() => "Prístup k spisu je platný.")), item => item.essLabel],
  ["Chat", item => openChats(item), item => item.essLabel]]);
function essSearch(projectId) {
  const query = prompt("Hľadaný text v dokumentoch spisu:");
  if (query === null) return;
  return essOut(() => post(`/api/windows/projects/${projectId}/ess/search`, { text: query, path: null })
    .then(inventory => inventory.export.documents), [["Originál", item => fileAction("essOut",
    `/api/windows/projects/${projectId}/ess/documents/${encodeURIComponent(item.id)}/original`)(), item => item.id]]);
}

// Ollama: the form's settings (the port of a local connection, the office server's address and
// token), testing the unsaved form with the chosen default model, installation, the default model
// and the models.
const aiOut = (work, actions) => run("aiOut", work, actions);
const ollamaForm = () => {
  const form = $("ollama");
  return { mode: form.mode.value, url: form.url.value || null, port: form.port.value ? Number(form.port.value) : null,
    token: form.token.value || null, clearToken: form.clearToken.checked, expectedRevision: revision,
    officeConsent: form.officeConsent.checked };
};
$("ollamaTest").onclick = () => aiOut(() => post("/api/windows/settings/ollama/test",
  { ...ollamaForm(), model: $("defaultModel").model.value || null }).then(({ running, diagnostic, modelCount }) =>
  `Skúška (neuložené): Ollama ${running ? "beží" : "nebeží"} (${diagnostic.code}), modelov: ${modelCount ?? 0}.` +
  (diagnostic.test ? ` Test modelu ${diagnostic.test.model}: ${diagnostic.test.elapsedMs} ms` +
    (diagnostic.test.contextTokens ? `, kontext ${diagnostic.test.contextTokens} tokenov` : "") +
    (diagnostic.test.processor ? `, ${diagnostic.test.processor}` : "") + "." : "")));
for (const control of document.querySelectorAll("[data-install]")) control.onclick = () => {
  const action = control.dataset.install;
  if (action === "uninstall" && !confirm("Odinštalovať Ollamu z tohto počítača?")) return;
  return aiOut(() => post(`/api/windows/settings/ollama/installation/${action}`, { expectedRevision: revision }))
    .then(done => done && loadSettings());
};
$("clearDefault").onclick = () => aiOut(() => post("/api/windows/settings/default-model",
  { model: null, expectedRevision: revision }).then(() => "Predvolený model je zrušený.")).then(done => done && loadSettings());
const models = "/api/windows/settings/ollama/models";
$("models").onclick = () => aiOut(async () => {
  const inventory = await api(models);
  revision = inventory.revision;
  show($("aiInfo"), `Predvolený model: ${inventory.defaultModel || "žiadny"}` + (inventory.activeJob
    ? `, prebieha: ${inventory.activeJob.model} (${inventory.activeJob.status})` : "") +
    (inventory.canManage ? "" : " — modely tu spravovať nemožno."));
  const box = document.createElement("div");
  box.append(view(inventory.installed, inventory.canManage ? [["Odstrániť", removeModel, item => item.canRemove]] : []));
  if (inventory.canManage) box.append(view(inventory.catalog, [["Stiahnuť", item => pull(item.model)]]));
  return box;
});
async function removeModel(item) {
  if (!confirm(`Odstrániť model ${item.model}?`)) return;
  await aiOut(() => post(`${models}/remove`, { model: item.model, expectedRevision: revision, expectedDigest: item.digest }));
  await loadSettings().catch(() => {});
}
async function pull(model) {
  let job = await aiOut(() => post(`${models}/pull`, { model, expectedRevision: revision }));
  while (job && !["completed", "failed", "cancelled"].includes(job.status)) {
    $("aiInfo").replaceChildren(`${job.model}: ${job.status} ${job.phase}` + (job.totalBytes
      ? ` ${Math.round(100 * (job.completedBytes ?? 0) / job.totalBytes)} %` : "") + " ",
      button("Zrušiť", () => post(`${models}/jobs/${job.id}/cancel`).catch(e => show($("aiInfo"), e.message, true))));
    await sleep(1000);
    job = await api(`${models}/jobs/${job.id}`).catch(e => { show($("aiInfo"), e.message, true); return null; });
  }
  if (job) show($("aiInfo"), job.status === "completed" ? `Model ${job.model} je stiahnutý.` : job.error || `Sťahovanie: ${job.status}`,
    job.status !== "completed");
  await loadSettings().catch(() => {});
}
$("pull").onsubmit = event => { event.preventDefault(); pull(event.target.model.value); };

// Updates (the Windows user who runs the application), the account's devices and the session.
const updateOut = work => run("updateOut", work);
$("updateStatus").onclick = () => updateOut(() => api("/api/windows/updates"));
$("updateCheck").onclick = () => updateOut(() => post("/api/windows/updates/check"));
$("updateInstall").onclick = () => updateOut(async () => {
  const status = await api("/api/windows/updates");
  if (!status.canInstall || !status.release) throw new Error("Nie je dostupná aktualizácia na inštaláciu.");
  if (!confirm(`Nainštalovať verziu ${status.release.version}? Aplikácia sa zavrie.`)) return "Zrušené.";
  await post("/api/windows/updates/install", { version: status.release.version });
  return "Inštalátor sa spúšťa, aplikácia sa zatvára.";
});
const deviceOut = (work, actions) => run("deviceOut", work, actions);
$("deviceList").onclick = () => deviceOut(() => api("/api/windows/cloud-devices").then(list =>
  list.devices.map(device => ({ ...device, current: device.deviceId === list.currentDeviceId }))),
  [["Zrušiť", item => confirm(`Zrušiť prístup zariadenia ${item.name}?`) &&
    deviceOut(() => post(`/api/windows/cloud-devices/${item.deviceId}/revoke`))]]);
$("retire").onclick = endSession("/api/windows/session/retire", "Relácia je ukončená.");
$("activity").onclick = () => deviceOut(() => api("/api/activity").then(state =>
  `Cloud ${state.serviceOnline ? "je pripojený" : "nie je pripojený"}.` + (state.warnings.length ? " " + state.warnings.join(" ") : "")));

signIn();
