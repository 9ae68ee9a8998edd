/*
 * The project part both pages share: lists, adds, imports, renames, archives, detaches, restores and
 * purges projects, changes their mode and source folder, initializes and prepares their documents,
 * filters them and shows a document's passages, its original and a quoted passage, keeps the
 * project's chats and asks questions (alone, as a new chat, as a follow-up, as a batch) as
 * background jobs that can be stopped (as can a job still running when its project opens),
 * showing each answer with its verbatim quotes. On the pilot page it also reads the session
 * token and starts; the Windows page (windows.js) signs in instead.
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
    // A problem answer (a cancelled operation) carries its text in detail.
    const error = new Error(body?.message || body?.error || body?.detail || `Požiadavka zlyhala (${response.status}).`);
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
      // Another project is open: the job stays with its own project (opening it again follows it).
      if (job.projectId !== current?.id) return;
    }
  } finally {
    if (runningJob?.projectId === job.projectId) runningJob = null;
    if ($("cancel") && !runningJob) $("cancel").hidden = true;
  }
  show($("job"), job.message, job.status !== "completed");
  return job;
}

function render(answer, box = $("answer")) {
  box.replaceChildren();
  const sources = Object.fromEntries(answer.sources.map(source => [source.id, source]));
  if (answer.statements.length === 0) box.textContent = `Bez odpovede (${Casework.word(answer.status)}).`;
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
    if (job?.status === "completed" && job.result) render(job.result.answer);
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
    if (!job) return;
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
    if (project) await openProject(project); else { $("project").hidden = $("work").hidden = true; current = null; }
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
  () => loadChats().catch(e => show($("chatStatus"), e.message, true)),
  // A job of the project that still runs (after a reload, or left while another project was open) is followed and can be stopped.
  project => api(`/api/projects/${project.id}/jobs`).then(([job]) => job && runningJob?.projectId !== project.id && ask(() => job))
    .catch(e => show($("job"), e.message, true)));

if (document.body.dataset.page !== "windows") (async () => {
  try {
    authHeaders = { "X-Torveto-Local-Token": (await (await fetch("/api/session")).json()).token };
    show($("status"), "Pripojené.");
    markReady();
    await loadProjects();
  } catch (e) { show($("status"), e.message, true); }
})();

/*
 * Research, timeline, knowledge and user facts of the open project (both pages). Casework holds
 * what the other parts (citation-review.js, timeline-export.js, timeline-compare.js,
 * knowledge-filters.js, knowledge-topics.js) share; opening a project also shows this section.
 */
const Casework = (() => {
  const base = (p = "") => `/api/projects/${current.id}${p}`;
  const mk = (tag, text, props) => Object.assign(document.createElement(tag), { textContent: text ?? "" }, props);
  const button = (text, action, status) => mk("button", text, { type: "button", onclick: () =>
    Promise.resolve().then(action).catch(e => show(status || $("xStatus"), e.message, true)) });
  const model = () => $("xModel").value;
  const state = { files: [], timeline: null, shown: [], facts: null, knowledge: null };
  const docName = id => state.files.find(f => f.id === id)?.relativePath ?? id;
  const when = d => d ? new Date(d).toLocaleString("sk-SK") : "";
  const STATES = { ready: "hotové", stale: "zastarané (zdroj sa zmenil)", missing: "chýba", partial: "neúplné",
    needs_review: "na kontrolu", completed: "hotové", changed: "zdroj sa zmenil", profile: "zistenie rešeršu",
    manual: "vlastná", research: "rešerš", "group-create": "nová skupina", "group-assign": "priradenie", "group-rename": "premenovanie",
    "group-split": "rozdelenie", "group-detach": "vyňatie zo skupiny", "group-reset": "automatická skupina",
    local_unverified: "neoverený autor", create: "vytvorený", archive: "archivovaný", restore: "obnovený", verified_local: "overený používateľ", proposed: "návrh", verify: "overené", edit: "upravené", dispute: "sporné",
    skipped: "vynechané", missing_profile: "bez rešeršu", pending_preparation: "čaká na prípravu", unverified: "neoverené", answered: "zodpovedané",
    no_supported_answer: "bez podloženej odpovede", no_matches: "bez zhody v dokumentoch", no_text: "bez textu", context_limit: "prekročený rozsah modelu",
    type: "typ", from: "od", to: "do", query: "text" };
  const word = s => STATES[s] ?? s;

  // Follows a job with its own progress line; the cancel button stays usable while it runs.
  async function track(job, status) {
    const cancel = $("xCancel");
    cancel.disabled = false;
    cancel.onclick = () => post(base(`/jobs/${job.id}/cancel`)).catch(e => show(status, e.message, true));
    while (!["completed", "failed", "cancelled"].includes(job.status)) {
      const p = job.researchProgress ?? job.knowledgeProgress;
      show(status, job.message + (p?.passagesTotal ? ` — dokumenty ${p.documentsCompleted}/${p.documentsTotal}, pasáže ${p.passagesCompleted}/${p.passagesTotal}`
        : p?.unitsTotal ? ` — časti ${p.unitsCompleted}/${p.unitsTotal}` : "") + (p?.documentPath ? ` (${p.documentPath})` : ""));
      await new Promise(resolve => setTimeout(resolve, 1000));
      job = await api(`/api/projects/${job.projectId}/jobs/${job.id}`);
      if (job.projectId !== current?.id) return void (cancel.disabled = true);
    }
    cancel.disabled = true;
    show(status, job.message, job.status !== "completed");
    return job;
  }

  // ---- research
  let plan = null;
  async function planResearch() {
    plan = await post(base("/research/plan"), { model: model() });
    const box = $("rOut");
    box.replaceChildren(mk("p", `Plán: dokumenty ${plan.includedDocuments}/${plan.eligibleDocuments}, hotové ${plan.readyDocuments}, ` +
      `volania modelu ${plan.modelRequests}, odhad vstupu ${plan.estimatedInputTokens} tokenov, výstup do ${plan.outputTokenBudget} tokenov.`),
      mk("p", plan.estimateNote ?? ""), mk("p", `Odtlačok plánu: ${plan.fingerprint}`, { className: "source" }));
    for (const d of plan.documents) box.append(mk("div", `${d.relativePath}: ${word(d.status)}, časti ${d.completedUnits}/${d.totalUnits}` + (d.reason ? ` — ${d.reason}` : "")));
    $("rRun").disabled = false;
  }
  async function runResearch() {
    const job = await track(await post(base("/research/jobs"), { model: model(), expectedPlanFingerprint: plan?.fingerprint }), $("rStatus"));
    $("rRun").disabled = true;
    if (job?.status === "completed") await readResearch();
  }
  async function readResearch() {
    const read = await post(base("/research/read"), {});
    const box = $("rOut");
    box.replaceChildren();
    for (const d of read.documents) {
      const part = mk("div", "", { className: "statement" });
      part.append(mk("strong", d.relativePath), ` — ${word(d.status)}, pasáže ${d.processedPassages}/${d.totalPassages}`,
        d.sourceWarning ? mk("div", d.sourceWarning, { className: "error" }) : "",
        button("Súhrn", () => summary(d.documentId, part)));
      for (const f of d.summary?.facts ?? []) part.append(finding(d, f));
      box.append(part);
    }
    if (!read.documents.length) box.textContent = "Rešerš zatiaľ nemá výsledky.";
  }
  // A finding with its quote; it leads to its timeline events and can become a user fact.
  function finding(d, f) {
    const ref = { documentId: d.documentId, sourceSha256: d.sourceSha256, preparedTextSha256: d.preparedTextSha256,
      text: f.text, citation: { quote: f.quote, startOffset: f.startOffset } };
    const row = mk("blockquote", f.text);
    const out = mk("div", "", { className: "source" });
    row.append(mk("div", `„${f.quote}“ (riadky ${f.firstLine}–${f.lastLine})`, { className: "source" }),
      button("Udalosti na časovej osi", async () => {
        const r = await post(base("/research/timeline/from-finding"), ref);
        out.replaceChildren(...(r.events.length ? r.events.map(e => mk("div", `${e.date}: ${e.finding}`)) : [mk("div", "Zistenie nemá udalosť na časovej osi.")]));
      }, out),
      button("Prevziať do vlastných poznatkov", async () => {
        await post(base("/knowledge/user-facts/from-research"), { groupId: $("uGroup").value, finding: ref });
        show(out, "Zistenie je medzi vlastnými poznatkami.");
        await loadFacts();
      }, out), out);
    return row;
  }
  async function summary(documentId, part) {
    const { profile } = await api(base(`/documents/${documentId}/summary`));
    part.append(mk("p", profile ? `Súhrn: ${profile.summary?.summary ?? ""} (model ${profile.summary?.model ?? ""}, ${when(profile.summary?.createdUtc)})`
      : "Dokument zatiaľ nemá súhrn.", { className: "source" }));
  }

  // ---- timeline
  const change = async body => {
    if (!state.timeline) throw new Error("Najprv načítaj časovú os.");
    state.timeline = await post(base("/research/timeline/change"), { revision: state.timeline.revision, ...body });
    show($("tStatus"), "Časová os je upravená.");
    drawTimeline();
  };
  async function readTimeline() {
    state.timeline = await post(base("/research/timeline"), {});
    drawTimeline();
  }
  // The filter fields narrow what is shown; saved filters fill them.
  function filterTimeline(events) {
    const f = Object.fromEntries(new FormData($("tFilter")));
    const q = (f.query || "").toLowerCase();
    const shown = events.filter(e => (f.type === "all" || (f.type === "manual" ? e.origin === "manual" : e.kinds.includes(f.type)))
      && (!f.from || e.date >= f.from) && (!f.to || e.date <= f.to)
      && (!q || `${e.finding} ${e.quote} ${e.relativePath}`.toLowerCase().includes(q)));
    return f.groupByDeadline ? shown.sort((a, b) => b.kinds.includes("deadline") - a.kinds.includes("deadline")) : shown;
  }
  function drawTimeline() {
    const t = state.timeline, box = $("tOut");
    if (!t) return;
    state.shown = filterTimeline([...t.events]);
    box.replaceChildren(mk("p", `Dokumenty ${t.documents}, so zisteniami ${t.withFindings}, s chybou ${t.withErrors}, zobrazené udalosti ${state.shown.length}/${t.events.length}` +
      (t.pendingPreparation ? `, čaká na prípravu ${t.pendingPreparation}` : "")));
    for (const e of state.shown) {
      const row = mk("div", "", { className: "event" });
      const out = mk("div", "", { className: "source" });
      row.append(mk("input", "", { type: "checkbox", value: e.key, className: "tPick" }), mk("strong", ` ${e.date} `), e.finding,
        e.termGroup ? mk("em", ` [${e.termGroup.label}]`) : "", e.edited ? mk("em", " (opravené)") : "",
        e.sourceCurrent ? "" : mk("span", " zdroj sa zmenil", { className: "error" }),
        mk("div", `${e.origin === "manual" ? "vlastná udalosť" : `„${e.quote}“`} — ${e.relativePath || "bez dokumentu"}${e.firstLine ? `, riadok ${e.firstLine}` : ""}`, { className: "source" }),
        button("Skryť", () => change({ operation: "hide", key: e.key }), $("tStatus")),
        button("Opraviť", () => {
          const date = prompt("Dátum (RRRR-MM-DD)", e.date), text = date && prompt("Opis udalosti", e.finding);
          if (text) return change({ operation: "edit", key: e.key, date: isoDate(date), finding: text });
        }, $("tStatus")),
        e.edited ? button("Zrušiť opravu", () => change({ operation: "reset", key: e.key }), $("tStatus")) : "",
        e.origin === "manual" ? "" : button("Zistenie", async () => {
          const r = await post(base("/research/timeline/to-finding"), { key: e.key, documentId: e.documentId, sourceSha256: e.sourceSha256 });
          out.replaceChildren(...(r.findings?.length ? r.findings.map(f => mk("div", `Zistenie: ${f.text} „${f.citation.quote}“`)) : [mk("div", "Udalosť nemá zistenie v rešerši.")]));
        }, out), out);
      box.append(row);
    }
    for (const e of t.hiddenEvents) {
      const row = mk("div", `Skryté: ${e.date} ${e.finding} `, { className: "source" });
      row.append(button("Obnoviť", () => change({ operation: "restore", key: e.key }), $("tStatus")));
      box.append(row);
    }
    const groups = $("tGroups");
    groups.replaceChildren();
    for (const h of t.groupHistory) {
      const row = mk("div", `${when(h.changedUtc)} ${word(h.operation)} „${h.groupName}“: ${h.eventLabels.join("; ")}` + (h.undoneUtc ? " (vrátené)" : ""));
      if (h.canUndo) row.append(button("Vrátiť", () => change({ operation: "group-undo", historyId: h.id }), $("tStatus")));
      else if (!h.undoneUtc && h.undoBlockedReason) row.append(mk("span", ` ${h.undoBlockedReason}`, { className: "source" }));
      groups.append(row);
    }
    $("tDoc").replaceChildren(mk("option", "bez dokumentu", { value: "" }),
      ...state.files.map(f => mk("option", f.relativePath, { value: f.id })));
  }
  const picked = () => [...document.querySelectorAll(".tPick:checked")].map(c => c.value);
  const filterSummary = () => [...new FormData($("tFilter"))].filter(([, v]) => v && v !== "all").map(([k, v]) =>
    k === "groupByDeadline" ? "lehoty najprv" : `${word(k)}: ${k === "type" ? $("tFilter").type.selectedOptions[0].text : v}`);
  // A date the route can bind (yyyy-MM-dd of a real day), else null, which the program answers with its message.
  const isoDate = d => /^\d{4}-\d\d-\d\d$/.test(d) && !isNaN(new Date(d)) && new Date(d).toISOString().startsWith(d) ? d : null;

  // ---- knowledge
  async function readKnowledge() {
    const [read, detail] = await Promise.all([post(base("/knowledge/read"), { model: model() }), api(base())]);
    state.knowledge = read;
    const c = detail.knowledgeCoverage;
    show($("kStatus"), c ? `Pokrytie: pripravené ${c.readyDocuments}, hotové ${c.completedDocuments}, neúplné ${c.partialDocuments}, ` +
      `zastarané ${c.staleDocuments}, chýba ${c.missingDocuments}, neplatné záznamy ${c.invalidRecords}` : detail.knowledgeCoverageIssue);
    drawProposals();
  }
  function drawProposals() {
    const box = $("kOut"), list = state.knowledge?.reviews?.proposals ?? [];
    box.replaceChildren();
    for (const p of KnowledgeFilters.apply(list)) {
      const row = mk("div", "", { className: "statement" });
      const out = mk("div", "", { className: "source" });
      const decide = async (action, editedText) => {
        state.knowledge.reviews = await post(base("/knowledge/decisions"),
          { model: model(), proposalId: p.proposalId, expectedRevision: p.revision, action, editedText });
        drawProposals();
      };
      row.append(mk("strong", `${word(p.status)} `), p.currentText, mk("div", docName(p.documentId), { className: "source" }),
        button("Overiť", () => decide("verify"), out),
        button("Upraviť", () => { const text = prompt("Upravený text poznatku", p.currentText); if (text) return decide("edit", text); }, out),
        button("Sporné", () => decide("dispute"), out), out);
      for (const a of p.actions) row.append(mk("div", `${when(a.createdUtc)}: ${word(a.action)}${a.reviewedText ? ` — ${a.reviewedText}` : ""} (${word(a.actor.kind)})`, { className: "source" }));
      box.append(row);
    }
    if (!list.length) box.textContent = "Žiadne návrhy poznatkov.";
  }

  // ---- user facts
  let editing = null, link = null;
  async function loadFacts() {
    const view = state.facts = await api(base("/knowledge/user-facts"));
    $("uGroup").replaceChildren(mk("option", "bez skupiny", { value: "" }), ...view.groups.map(g => mk("option", g.name, { value: g.id })));
    drawFacts();
  }
  function drawFacts() {
    const box = $("uOut"), group = $("uShowGroup").value;
    const groups = Object.fromEntries(state.facts.groups.map(g => [g.id, g.name]));
    $("uShowGroup").replaceChildren(mk("option", "všetky skupiny", { value: "" }), ...state.facts.groups.map(g => mk("option", g.name, { value: g.id, selected: g.id === group })));
    box.replaceChildren();
    for (const f of KnowledgeFilters.facts(state.facts.facts).filter(f => !group || f.groupId === group)) {
      const row = mk("div", "", { className: "statement" });
      const out = mk("div", "", { className: "source" });
      row.append(KnowledgeReview.Selection.box(f), ` ${f.currentText}`,
        mk("em", ` (revízia ${f.revision}${f.archived ? ", archivovaný" : ""}${f.groupId ? `, skupina ${groups[f.groupId]}` : ""})`),
        f.link ? mk("div", `${f.link.relation === "contradicts" ? "odporuje" : "súvisí"}: „${f.link.quote}“ — ${f.link.relativePath}` +
          (f.sourceCurrent ? "" : " (zdroj sa zmenil)"), { className: "source" }) : "",
        button("Upraviť", () => { editing = f; $("uText").value = f.currentText; show($("uStatus"), `Upravuješ revíziu ${f.revision}.`); }, out),
        button(f.archived ? "Obnoviť" : "Archivovať", () => saveFact(f, f.archived ? "restore" : "archive"), out),
        button("Revízie", async () => {
          const items = await Promise.all(Array.from({ length: f.revision }, (_, i) => api(base(`/knowledge/user-facts/${f.id}/revisions/${i + 1}`))));
          out.replaceChildren(...items.map(r => mk("div", `${r.revision.revision}. ${when(r.revision.createdUtc)} ${word(r.revision.action)}: ${r.revision.text} (${word(r.revision.actor.kind)})`)));
        }, out), out);
      box.append(row);
    }
  }
  async function saveFact(fact, action, text) {
    await api(base(`/knowledge/user-facts/${fact.id}`), { method: "PATCH", body: JSON.stringify(
      { expectedRevision: fact.revision, action, text, link: action === "edit" ? link ?? fact.link : undefined }) });
    await loadFacts();
  }
  const groupChange = body => post(base("/knowledge/user-facts/groups/change"), { expectedRevision: state.facts.groupsRevision, ...body })
    .then(() => { show($("uStatus"), "Skupiny sú uložené."); return loadFacts(); });
  const factPicks = () => KnowledgeReview.Selection.ids();
  // Shows the chosen document's passages; the text marked in one of them becomes the fact's quote.
  async function passages() {
    const id = $("uDoc").value, sha = state.files.find(f => f.id === id)?.sha256;
    const { passages } = await api(base(`/documents/${id}`));
    $("uPassages").replaceChildren(...passages.map(p => mk("div", "", {}).appendChild(mk("div", p.text, { className: "passage" })).parentNode));
    [...$("uPassages").children].forEach((row, i) => row.append(button("Citovať označený text", () => {
      const p = passages[i], chosen = String(getSelection()).trim() || p.text, start = p.text.indexOf(chosen);
      if (start < 0) throw new Error("Označ text v jednej pasáži.");
      link = { documentId: id, sourceSha256: sha, passageId: p.id, startIndex: start, quote: chosen, relation: $("uRelation").value };
      show($("uStatus"), `Citácia: „${chosen}“ (${p.relativePath}, riadky ${p.startLine}–${p.endLine})`);
    }, $("uStatus"))));
  }

  // Opening a project shows this section and reads what is there.
  async function open() {
    $("work").hidden = false;
    for (const id of ["rOut", "tOut", "tGroups", "kOut", "uOut", "uPassages", "rReviewOut", "tCompareOut"]) $(id).replaceChildren();
    state.timeline = state.facts = state.knowledge = null;
    state.shown = [];
    for (const id of ["xStatus", "rStatus", "tStatus", "kStatus", "uStatus"]) show($(id), "");
    editing = link = plan = null;
    KnowledgeReview.Selection.marked.clear();
    $("rRun").disabled = true;
    const source = document.querySelector("#models, .models:not(#xModel)");
    if (source && !$("xModel").options.length) for (const o of source.options) $("xModel").append(mk("option", o.textContent));
    const detail = await api(base());
    state.files = detail.files.filter(f => f.status === "Ready");
    $("uDoc").replaceChildren(...state.files.map(f => mk("option", f.relativePath, { value: f.id })));
    await Promise.all([loadFacts(), TimelineCompare.list(), KnowledgeFilters.load(), timelineFilters()]);
  }

  // ---- saved timeline filters
  let savedFilters = [];
  async function timelineFilters() {
    savedFilters = await api(base("/research/timeline/filters"));
    $("tSaved").replaceChildren(...savedFilters.map(f => mk("option", f.name)));
  }

  function wire() {
    const on = (id, action, status) => $(id).onclick = () => Promise.resolve().then(action).catch(e => show(status, e.message, true));
    on("rPlan", planResearch, $("rStatus"));
    on("rRun", runResearch, $("rStatus"));
    on("rRead", readResearch, $("rStatus"));
    on("rReview", () => CitationReview.load($("rReviewOut")), $("rStatus"));
    on("tRead", readTimeline, $("tStatus"));
    $("tFilter").oninput = drawTimeline;
    $("tFilter").onsubmit = $("kFilter").onsubmit = event => event.preventDefault();
    on("tGroup", () => change({ operation: "group-create", keys: picked(), groupName: $("tGroupName").value }), $("tStatus"));
    on("tAdd", () => {
      const file = state.files.find(f => f.id === $("tDoc").value);
      return change({ operation: "add", date: isoDate($("tDate").value), finding: $("tFinding").value,
        document: file ? { id: file.id, sha256: file.sha256 } : null });
    }, $("tStatus"));
    on("tSave", async () => {
      const f = Object.fromEntries(new FormData($("tFilter")));
      const old = savedFilters.find(s => s.name.toLowerCase() === $("tName").value.trim().toLowerCase());
      await post(base("/research/timeline/filters"), { name: $("tName").value, type: f.type, from: f.from || null, to: f.to || null,
        query: f.query, groupByDeadline: !!f.groupByDeadline, expectedRevision: old?.revision });
      await timelineFilters();
      show($("tStatus"), "Filter je uložený.");
    }, $("tStatus"));
    on("tApply", () => {
      const f = savedFilters[$("tSaved").selectedIndex], form = $("tFilter");
      if (!f) return;
      form.type.value = f.type; form.from.value = f.from ?? ""; form.to.value = f.to ?? ""; form.query.value = f.query;
      form.groupByDeadline.checked = f.groupByDeadline;
      drawTimeline();
    }, $("tStatus"));
    on("tRemove", async () => {
      const f = savedFilters[$("tSaved").selectedIndex];
      if (f) await post(base("/research/timeline/filters/remove"), { name: f.name, expectedRevision: f.revision });
      await timelineFilters();
    }, $("tStatus"));
    on("tVersion", async () => {
      if (!state.timeline) throw new Error("Najprv načítaj časovú os.");
      const summary = filterSummary();
      await post(base("/research/timeline/versions"), { name: $("tVersionName").value, revision: state.timeline.revision, documents: null,
        keys: state.shown.map(e => e.key), scopeLabel: "Celý projekt", scopeKey: "all", filterSummary: summary });
      await TimelineCompare.list();
      show($("tStatus"), "Verzia je uložená.");
    }, $("tStatus"));
    on("tExport", () => TimelineExport.download(state.shown, current.name), $("tStatus"));
    on("kMeta", async () => {
      const r = await post(base("/knowledge/metadata"), {});
      show($("kStatus"), "");
      $("kOut").replaceChildren(...Object.values(r.documents).map(d => mk("div", `${d.relativePath}: ${d.sizeBytes} B, zmenené ${when(d.lastWriteUtc)} ` +
        `(${d.lastWriteSource}), stav ${d.status}, odtlačok ${d.documentVersionSha256.slice(0, 12)}…${d.ess ? ", ESS" : ""} ${d.sourceWarning}`)),
        ...[...r.metadataIssues, ...r.scanIssues].map(i => mk("div", `${i.relativePath ?? ""} ${i.reason ?? i.message ?? ""}`, { className: "error" })));
    }, $("kStatus"));
    on("kBuild", async () => { if (await track(await post(base("/knowledge/jobs"), { model: model() }), $("kStatus"))) await readKnowledge(); }, $("kStatus"));
    on("kRead", readKnowledge, $("kStatus"));
    on("kPlan", async () => {
      const p = await post(base("/knowledge/rebuild-plan"), { model: model(), rebuildWhole: true });
      show($("kStatus"), "");
      $("kOut").replaceChildren(mk("p", `Plán prestavby: dokumenty ${p.requestedDocuments}, spracovateľné ${p.eligibleDocuments}, ` +
        `na prestavbu ${p.readyDocuments}, hotové ${p.completedDocuments}, vynechané ${p.skippedDocuments}`),
        ...p.documents.map(d => mk("div", `${d.relativePath}: ${d.status === "ready" ? "na prestavbu" : word(d.status)}${d.reason ? ` — ${d.reason}` : ""}`)));
      $("kRebuild").hidden = false;
    }, $("kStatus"));
    on("kRebuild", async () => {
      if (!await track(await post(base("/knowledge/jobs"), { model: model(), rebuildWhole: true }), $("kStatus"))) return;
      $("kRebuild").hidden = true;
      await readKnowledge();
    }, $("kStatus"));
    on("uSave", async () => {
      const text = $("uText").value;
      if (link) link.relation = $("uRelation").value;
      if (editing) await saveFact(editing, "edit", text);
      else { await post(base("/knowledge/user-facts"), { text, link }); await loadFacts(); }
      editing = link = null;
      $("uText").value = "";
      show($("uStatus"), "Poznatok je uložený.");
    }, $("uStatus"));
    on("uPassagesLoad", passages, $("uStatus"));
    $("uShowGroup").onchange = drawFacts;
    on("uGroupNew", () => groupChange({ operation: "create", name: $("uGroupName").value, factIds: factPicks() }), $("uStatus"));
    on("uGroupRename", () => groupChange({ operation: "rename", groupId: $("uGroup").value || null, name: $("uGroupName").value }), $("uStatus"));
    on("uGroupAssign", () => groupChange({ operation: "assign", groupId: $("uGroup").value || null, factIds: factPicks() }), $("uStatus"));
    on("uGroupRemove", () => groupChange({ operation: "remove", groupId: $("uGroup").value || null }), $("uStatus"));
  }
  wire();
  const opened = openProject;
  openProject = async project => { await opened(project); await open().catch(e => show($("xStatus"), e.message, true)); };
  return { mk, base, model, track, state, when, word, drawProposals, drawFacts };
})();
