/*
 * The Windows page: signs in with the Windows account (the browser sends its Negotiate credentials),
 * pairs this Windows user with a Torveto account when no session can be had (the page shows only
 * what the server answers), shows the bound account, lists and adds projects, prepares a project
 * and asks a question as a background job through the project routes with the X-Torveto-Session
 * header, and shows and saves the Ollama connection and the default model. The project part
 * (projects, preparation, questions, answers) is app.js, loaded before this file.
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
  authHeaders = {};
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
