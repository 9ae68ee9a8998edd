/*
 * The project part both pages share: lists and adds projects, prepares a project's documents, asks
 * a question as a background job and shows the answer with its verbatim quotes. On the pilot page
 * it also reads the session token and starts; the Windows page (windows.js) signs in instead.
 */
"use strict";
// authHeaders carries the page's credential; askHeaders adds what a question needs besides it.
let authHeaders = {}, askHeaders = () => ({}), current = null;
const $ = id => document.getElementById(id);

async function api(path, options = {}) {
  const response = await fetch(path, { ...options, headers: {
    "Content-Type": "application/json", ...authHeaders, ...(options.headers || {}) } });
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
    await new Promise(resolve => setTimeout(resolve, 1000));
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
      { question: form.get("question"), model: form.get("model") || "" }, askHeaders()));
    if (job.result) render(job.result.answer);
  } catch (e) { show($("job"), e.message, true); }
};

if (document.body.dataset.page !== "windows") (async () => {
  try {
    authHeaders = { "X-Torveto-Local-Token": (await (await fetch("/api/session")).json()).token };
    show($("status"), "Pripojené.");
    await loadProjects();
    const models = await api("/api/models").catch(() => []);
    for (const name of models.models ?? models) {
      const option = document.createElement("option");
      option.textContent = name;
      $("models").append(option);
    }
  } catch (e) { show($("status"), e.message, true); }
})();
