/*
 * The project part both pages share: lists, adds, imports, renames, archives, detaches, restores and
 * purges projects, changes their mode and source folder, initializes and prepares their documents,
 * filters them and shows a document's passages, its original and a quoted passage, keeps the
 * project's chats and asks questions (alone, as a new chat, as a follow-up, as a batch) as
 * background jobs that can be stopped, showing each answer with its verbatim quotes. On the pilot
 * page it also reads the session token and starts; the Windows page (windows.js) signs in instead.
 */
"use strict";
// authHeaders carries the page's credential; askHeaders adds what a question needs besides it.
let authHeaders = {}, askHeaders = () => ({}), current = null;
const $ = id => document.getElementById(id);
// ready settles once the page holds its credential; each projectHooks entry runs when a project opens.
let markReady;
const ready = new Promise(resolve => markReady = resolve), projectHooks = [];

async function api(path, options = {}) {
  const json = typeof options.body === "string" ? { "Content-Type": "application/json" } : {};
  const response = await fetch(path, { ...options, headers: {
    ...json, ...authHeaders, ...(options.headers || {}) } });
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
const formatDate = value => value ? new Date(value).toLocaleString("sk-SK") : "";
const projectPath = path => `/api/projects/${current.id}${path}`;
// A button whose action's error is shown in target (the status line by default).
function actionButton(label, action, target) {
  const element = document.createElement("button");
  element.type = "button";
  element.textContent = label;
  element.onclick = () => action().catch(e => show(target ?? $("status"), e.message, true));
  return element;
}
// Fills a list (when the page has it) with one item per entry, made of the parts parts(entry) gives.
function fillList(id, entries, parts) {
  const list = $(id);
  if (!list) return;
  list.replaceChildren(...entries.map(entry => {
    const item = document.createElement("li");
    item.append(...parts(entry));
    return item;
  }));
  if (entries.length === 0) list.append(Object.assign(document.createElement("li"), { textContent: "Žiadne." }));
}
// Binds a handler to an element only where the page has it (the Windows page has fewer controls).
const on = (id, event, handler) => { if ($(id)) $(id)["on" + event] = handler; };

const modeNames = { 1: "vyhľadávanie bez modelu", 2: "lokálny model", 3: "cloudová AI" };
const fileStates = { Ready: "pripravený", Pending: "čaká na prípravu", Failed: "zlyhal", Unsupported: "nepodporovaný",
  Excluded: "vynechaný", ArchiveReady: "archív rozbalený", ArchivePending: "archív čaká", ArchiveFailed: "archív zlyhal" };
// The documents chosen for the next question (SelectedDocument: id and hash); null means all.
let chosenDocuments = null, openChat = null, runningJob = null, sourcePreview = null;

async function loadProjects() {
  const label = project => `${project.name} — ${project.folder}`;
  const refresh = async (action, message) => { await action(); await loadProjects(); show($("status"), message); };
  fillList("projects", await api("/api/projects"), project => [label(project),
    actionButton("Otvoriť", () => openProject(project))]);
  if (!$("archived")) return;
  fillList("archived", await api("/api/projects/archived"), project => [label(project),
    actionButton("Obnoviť", () => refresh(() => post(`/api/projects/${project.id}/restore`), `Projekt ${project.name} je obnovený.`))]);
  fillList("detached", await api("/api/projects/detached"), project => [label(project),
    actionButton("Znova pripojiť", () => refresh(() => post(`/api/projects/${project.id}/reattach`), `Projekt ${project.name} je znova pripojený.`)),
    actionButton("Vymazať natrvalo", async () => {
      if (confirm(`Natrvalo vymazať pracovné dáta projektu ${project.name}? Súbory v priečinku prípadu zostanú.`))
        await refresh(() => post(`/api/projects/${project.id}/purge`), `Pracovné dáta projektu ${project.name} sú vymazané.`);
    })]);
}

async function openProject(project) {
  current = project;
  openChat = null;
  $("project").hidden = false;
  $("projectName").textContent = project.name;
  $("answer").replaceChildren();
  show($("job"), "");
  if ($("projectMessage")) show($("projectMessage"), "");
  if ($("sourceConfirm")) $("sourceConfirm").hidden = true;
  try {
    const detail = await api(`/api/projects/${project.id}`);
    current = detail.project;
    $("projectName").textContent = current.name;
    show($("projectInfo"), `${current.folder} · režim: ${modeNames[current.mode] ?? current.mode}` +
      ` · pripravené dokumenty: ${detail.preparedDocuments}, pasáže: ${detail.passages}` +
      (detail.initialization?.initialized ? "" : " — dokumenty treba pripraviť."));
    if ($("mode")) $("mode").mode.value = current.mode;
  } catch (e) { show($("projectInfo"), e.message, true); }
  setChosenDocuments(null);
  for (const hook of projectHooks) hook(current);
}

function setChosenDocuments(documents) {
  chosenDocuments = documents?.length ? documents : null;
  if ($("chosen")) $("chosen").textContent = chosenDocuments ? `vybrané dokumenty: ${chosenDocuments.length}` : "všetky dokumenty";
}

async function follow(job) {
  runningJob = job;
  if ($("cancel")) $("cancel").hidden = false;
  try {
    while (!["completed", "failed", "cancelled"].includes(job.status)) {
      const progress = job.preparationProgress;
      show($("job"), job.message + (progress?.total ? ` (${progress.processed}/${progress.total}${progress.relativePath ? ", " + progress.relativePath : ""})` : ""));
      await new Promise(resolve => setTimeout(resolve, 1000));
      job = await api(`/api/projects/${job.projectId}/jobs/${job.id}`);
    }
  } finally {
    runningJob = null;
    if ($("cancel")) $("cancel").hidden = true;
  }
  show($("job"), job.message, job.status !== "completed");
  return job;
}

function render(answer, box = $("answer")) {
  box.replaceChildren();
  const sources = Object.fromEntries(answer.sources.map(source => [source.id, source]));
  if (answer.statements.length === 0) box.textContent = `Bez odpovede (${answer.status}).`;
  if (answer.warning) box.append(Object.assign(document.createElement("p"), { className: "error", textContent: answer.warning }));
  for (const statement of answer.statements) {
    const part = document.createElement("div");
    part.className = "statement";
    part.append(statement.text);
    const evidence = statement.evidence?.length ? statement.evidence
      : statement.sourceIds.map(id => ({ sourceId: id, text: sources[id]?.passage.text ?? "" }));
    for (const item of evidence) {
      const quote = document.createElement("blockquote");
      quote.textContent = item.text;
      const passage = sources[item.sourceId]?.passage;
      const source = actionButton(passage ? `${passage.relativePath}, riadky ${passage.startLine}–${passage.endLine}`
        : item.sourceId, () => showSource(passage?.id ?? item.sourceId));
      source.className = "source";
      quote.append(source);
      part.append(quote);
    }
    box.append(part);
  }
}

// Shows passages in the viewer under a title, the one with highlight marked and scrolled to.
function showPassages(title, passages, highlight) {
  const viewer = $("viewer");
  viewer.replaceChildren(Object.assign(document.createElement("h3"), { textContent: title }));
  for (const passage of passages) {
    const quote = Object.assign(document.createElement("blockquote"), { textContent: passage.text });
    quote.append(Object.assign(document.createElement("div"), { className: "source", textContent: `riadky ${passage.startLine}–${passage.endLine}` }));
    if (passage.id === highlight) quote.className = "cited";
    viewer.append(quote);
  }
  (viewer.querySelector(".cited") ?? viewer).scrollIntoView();
}

async function showSource(passageId) {
  const data = await api(projectPath(`/sources/${encodeURIComponent(passageId)}`));
  showPassages(`Citovaná pasáž: ${data.source.relativePath}, riadky ${data.source.startLine}–${data.source.endLine}`, data.passages, data.source.id);
}

async function showOriginal(file) {
  const response = await fetch(projectPath(`/documents/${file.id}/original`), { headers: authHeaders });
  if (!response.ok) throw new Error(response.status === 404 ? "Originál dokumentu nie je dostupný." : `Požiadavka zlyhala (${response.status}).`);
  const blob = await response.blob();
  const name = file.relativePath.split("/").pop();
  const link = Object.assign(document.createElement("a"), { href: URL.createObjectURL(blob), download: name, textContent: `Stiahnuť ${name}` });
  $("viewer").replaceChildren(Object.assign(document.createElement("h3"), { textContent: `Originál: ${file.relativePath}` }), link);
  if (file.extension === ".txt") $("viewer").append(Object.assign(document.createElement("pre"), { textContent: await blob.text() }));
}

async function filterDocuments(text, path) {
  if (!$("documents")) return;
  const data = await post(projectPath("/documents/filter"), { text: text || null, path: path || null });
  show($("documentsInfo"), `Zobrazené: ${data.files.length} z ${data.totalFiles} súborov, prehľadateľné dokumenty: ${data.searchableDocuments}`);
  fillList("documents", data.files, file => {
    const state = data.readiness.fileStates[file.id];
    return [`${file.relativePath} (${fileStates[state] ?? state}${file.lastWriteUtc ? ", " + formatDate(file.lastWriteUtc) : ""})`,
      ...(state === "Ready" ? [actionButton("Pasáže", async () => showPassages(file.relativePath,
        (await api(projectPath(`/documents/${file.id}`))).passages), $("documentsInfo"))] : []),
      actionButton("Originál", () => showOriginal(file), $("documentsInfo"))];
  });
}

async function loadChats() {
  if (!$("chats")) return;
  const archived = $("includeArchived").checked;
  fillList("chats", await api(projectPath(`/chats?includeArchived=${archived}`)), chat => [
    `${chat.title} — ${formatDate(chat.updatedUtc)}, správ: ${chat.messageCount}${chat.archived ? " (archivovaný)" : ""}`,
    actionButton("Otvoriť", () => showChat(chat.id), $("chatStatus"))]);
}

async function showChat(chatId) {
  const chat = openChat = await api(projectPath(`/chats/${chatId}`));
  $("chat").hidden = false;
  $("followUp").disabled = false;
  $("chatTitle").textContent = chat.title + (chat.archived ? " (archivovaný)" : "");
  show($("chatStatus"), `Založený ${formatDate(chat.createdUtc)} · ${chat.documents?.length ? "vybrané dokumenty: " + chat.documents.length : "všetky dokumenty"}`);
  $("turns").replaceChildren(...chat.turns.map(turn => {
    const part = document.createElement("div");
    part.className = "turn";
    const answer = document.createElement("div");
    if (turn.answer) render(turn.answer, answer);
    else answer.textContent = turn.status === "failed" ? "Otázka zlyhala." : `Stav: ${turn.status}`;
    part.append(Object.assign(document.createElement("strong"), { textContent: turn.question }),
      ` (${formatDate(turn.createdUtc)})`, answer);
    return part;
  }));
}

function closeChat() {
  openChat = null;
  $("chat").hidden = true;
  $("followUp").disabled = true;
}

// The question form's values as an AskRequest; the model list may be empty (a question without a model).
function askBody() {
  const form = new FormData($("ask"));
  return { question: form.get("question") ?? "", model: form.get("model") ?? "", top: Number(form.get("top") ?? 8),
    mode: form.get("mode") ?? "search", documents: chosenDocuments };
}

// Starts a question through start(), follows it and shows its answer; a failed one leaves no answer.
async function ask(start) {
  $("answer").replaceChildren();
  try {
    const job = await follow(await start());
    if (job.status === "completed" && job.result) render(job.result.answer);
    return job;
  } catch (e) { show($("job"), e.message, true); }
}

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

on("importZip", "submit", async event => {
  event.preventDefault();
  try {
    const project = await api("/api/projects/import-zip", { method: "POST", body: new FormData(event.target) });
    event.target.reset();
    await loadProjects();
    await openProject(project);
    show($("status"), `Archív je importovaný do ${project.folder}.`);
  } catch (e) { show($("status"), e.message, true); }
});

$("prepare").onclick = async () => {
  try {
    const job = await follow(await post(`/api/projects/${current.id}/preparation`));
    await openProject(current);
    show($("job"), job.message, job.status !== "completed");
  } catch (e) { show($("job"), e.message, true); }
};

// A project action whose result replaces the project view, with its message or the code's error.
const projectAction = (id, event, action, message) => on(id, event, async e => {
  e?.preventDefault();
  try {
    const project = await action(e?.target);
    await loadProjects();
    if (project) await openProject(project); else { $("project").hidden = true; current = null; }
    show($("status"), message);
  } catch (error) { show($("projectMessage"), error.message, true); }
});
projectAction("rename", "submit", form => api(projectPath(""), { method: "PATCH", body: JSON.stringify({ name: form.elements.name.value }) }), "Projekt je premenovaný.");
projectAction("mode", "submit", form => post(projectPath("/mode"), { mode: Number(form.mode.value),
  cloudConsent: form.cloudConsent.checked, cloudConsentVersion: form.cloudConsent.checked ? "local-cloud-v2" : null }), "Režim projektu je zmenený.");
projectAction("archive", "click", () => post(projectPath("/archive")).then(() => null), "Projekt je archivovaný.");
projectAction("detach", "click", () => post(projectPath("/detach")).then(() => null), "Projekt je odpojený.");
projectAction("initialize", "click", async () => { show($("job"), "Inicializujem dokumenty…"); await post(projectPath("/initialize")); return current; }, "Dokumenty sú inicializované.");
projectAction("sourceConfirm", "click", () => post(projectPath("/source"), sourcePreview), "Priečinok projektu je zmenený.");

on("source", "submit", async event => {
  event.preventDefault();
  $("sourceConfirm").hidden = true;
  try {
    const folder = event.target.folder.value;
    const preview = await post(projectPath("/source/preview"), { folder });
    sourcePreview = { folder, fingerprint: preview.fingerprint };
    const list = (label, names) => names.length ? `${label} (${names.length}): ${names.join(", ")}` : `${label}: 0`;
    show($("projectMessage"), [list("Nezmenené", preview.unchanged), list("Zmenené", preview.changed), list("Pridané", preview.added),
      list("Chýbajúce", preview.missing), list("Neoverené", preview.unverified),
      ...preview.issues.map(issue => `${issue.relativePath}: ${issue.reason}`)].join(" · "));
    $("sourceConfirm").hidden = false;
  } catch (e) { show($("projectMessage"), e.message, true); }
});

on("history", "click", async () => {
  try {
    const items = await api(projectPath("/history"));
    $("viewer").replaceChildren(Object.assign(document.createElement("h3"), { textContent: `História otázok (${items.length})` }));
    for (const item of items) {
      const answer = document.createElement("div");
      render(item.answer, answer);
      $("viewer").append(Object.assign(document.createElement("strong"), { textContent: item.question }), ` (${formatDate(item.createdUtc)})`, answer);
    }
  } catch (e) { show($("projectMessage"), e.message, true); }
});

on("filter", "submit", event => {
  event.preventDefault();
  filterDocuments(event.target.text.value, event.target.path.value).catch(e => show($("documentsInfo"), e.message, true));
});

$("ask").onsubmit = event => {
  event.preventDefault();
  ask(() => post(projectPath("/jobs"), askBody(), askHeaders()));
};

on("firstQuestion", "click", async () => {
  const chatId = crypto.randomUUID().replaceAll("-", "");
  const job = await ask(() => post(projectPath("/chats/first-question"), { ...askBody(), chatId }, askHeaders()));
  if (job) await Promise.all([loadChats(), showChat(chatId)]).catch(e => show($("chatStatus"), e.message, true));
});

on("followUp", "click", async () => {
  const chatId = openChat.id;
  const job = await ask(() => post(projectPath(`/chats/${chatId}/jobs`), askBody(), askHeaders()));
  if (job) await Promise.all([loadChats(), showChat(chatId)]).catch(e => show($("chatStatus"), e.message, true));
});

on("batchPlan", "click", async () => {
  try {
    const plan = await post(projectPath("/batch-plan"), { ...askBody(), mode: "batch", chatId: openChat?.id ?? null });
    show($("job"), `Dávka: dokumenty ${plan.documents}, pasáže ${plan.passages}, časti ${plan.batches}.`);
  } catch (e) { show($("job"), e.message, true); }
});

on("cancel", "click", async () => {
  try { if (runningJob) await post(`/api/projects/${runningJob.projectId}/jobs/${runningJob.id}/cancel`); }
  catch (e) { show($("job"), e.message, true); }
});

on("chooseDocuments", "click", async () => {
  try {
    const documents = await chooseDocuments(chosenDocuments);
    if (documents !== undefined) setChosenDocuments(documents);
  } catch (e) { show($("job"), e.message, true); }
});

on("includeArchived", "change", () => loadChats().catch(e => show($("chatStatus"), e.message, true)));

on("newChat", "submit", async event => {
  event.preventDefault();
  try {
    const chat = await post(projectPath("/chats"), { title: event.target.elements.title.value || null });
    event.target.reset();
    await loadChats();
    await showChat(chat.id);
  } catch (e) { show($("chatStatus"), e.message, true); }
});

on("renameChat", "submit", async event => {
  event.preventDefault();
  try {
    await api(projectPath(`/chats/${openChat.id}`), { method: "PATCH", body: JSON.stringify({ title: event.target.elements.title.value }) });
    event.target.reset();
    await Promise.all([loadChats(), showChat(openChat.id)]);
  } catch (e) { show($("chatStatus"), e.message, true); }
});

on("chatDocuments", "click", async () => {
  try {
    const documents = await chooseDocuments(openChat.documents);
    if (documents === undefined) return;
    await api(projectPath(`/chats/${openChat.id}`), { method: "PATCH", body: JSON.stringify({ setDocuments: true, documents }) });
    await showChat(openChat.id);
  } catch (e) { show($("chatStatus"), e.message, true); }
});

for (const [id, action, message] of [["archiveChat", "archive", "Chat je archivovaný."], ["restoreChat", "restore", "Chat je obnovený."],
  ["deleteChat", "delete", "Chat je vymazaný."]]) on(id, "click", async () => {
  try {
    if (action === "delete" && !confirm(`Vymazať chat ${openChat.title}?`)) return;
    await post(projectPath(`/chats/${openChat.id}/state/${action}`));
    if (action === "delete") closeChat(); else await showChat(openChat.id);
    await loadChats();
    show($("chatStatus"), message);
  } catch (e) { show($("chatStatus"), e.message, true); }
});

projectHooks.push(() => { if ($("chat")) closeChat(); },
  () => filterDocuments().catch(e => show($("documentsInfo"), e.message, true)),
  () => loadChats().catch(e => show($("chatStatus"), e.message, true)));

if (document.body.dataset.page !== "windows") (async () => {
  try {
    authHeaders = { "X-Torveto-Local-Token": (await (await fetch("/api/session")).json()).token };
    show($("status"), "Pripojené.");
    markReady();
    await loadProjects();
  } catch (e) { show($("status"), e.message, true); }
})();
