/*
 * The local model server's status: whether Ollama answers, its version and models, and the model
 * lists of the question forms. When the server does not answer, the page says so and shows the
 * code's message instead of an empty model list.
 */
"use strict";
const ollamaStates = { ready: "pripravená", not_running: "nebeží", not_installed: "nie je nainštalovaná",
  unreachable: "je nedostupná", no_models: "nemá žiadny model", incompatible_models: "nemá použiteľný model",
  model_unavailable: "nemá zvolený model", disabled: "je vypnutá", busy: "je zaneprázdnená", server_error: "hlási chybu",
  timeout: "neodpovedá včas", unauthorized: "odmietla prístup", invalid_response: "odpovedá neplatne",
  certificate_error: "má neplatný certifikát", test_failed: "neprešla skúškou", invalid_configuration: "nie je správne nastavená" };

async function loadOllamaStatus() {
  const box = $("ollamaStatus");
  if (!box) return;
  try {
    const status = await api("/api/ollama");
    const code = status.diagnostic.code;
    show(box, `Ollama ${ollamaStates[code] ?? code}` + (status.diagnostic.version ? ` (verzia ${status.diagnostic.version})` : "") +
      (status.profile.url ? `, adresa ${status.profile.url}` : "") + `, modelov: ${status.modelCount ?? 0}.` +
      (status.running ? "" : " Otázky s modelom nebudú fungovať, kým sa model server nespustí."), !status.running);
  } catch (e) { show(box, e.message, true); }
  try {
    const models = await api("/api/models");
    fillList("ollamaModels", models, name => [name]);
    for (const select of document.querySelectorAll(".models"))
      select.replaceChildren(...models.map(name => new Option(name, name)), new Option("bez modelu (iba metadáta)", ""));
    show($("modelsStatus"), "");
  } catch (e) {
    $("ollamaModels").replaceChildren();
    for (const select of document.querySelectorAll(".models")) select.replaceChildren(new Option("bez modelu (iba metadáta)", ""));
    show($("modelsStatus"), e.message, true);
  }
}

on("ollamaRefresh", "click", loadOllamaStatus);
ready.then(loadOllamaStatus);
