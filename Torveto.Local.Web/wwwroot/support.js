/*
 * Support: shows what a message to support would carry (installation, account, program, computer
 * and settings) and sends a message, with the diagnostics only when the user ticks them. The
 * server's own message is shown when the support service can't be reached or doesn't confirm.
 */
"use strict";
on("supportContext", "click", async () => {
  try {
    const context = await api("/api/support/context");
    const { app, pc, settings } = context.diagnostics;
    $("supportInfo").replaceChildren(...[
      `Inštalácia: ${context.installation ?? "—"}`,
      `Účet: ${context.account ? [context.account.displayName, context.account.email].filter(Boolean).join(", ") : "neprihlásený"}`,
      `Program: ${app.id} ${app.version}`,
      `Počítač: ${pc.name ?? "—"}, ${pc.sw?.osDescription ?? ""} (${pc.sw?.osArchitecture ?? ""}), procesory: ${pc.hw?.logicalProcessors ?? "—"}, ${pc.sw?.runtimeVersion ?? ""}`,
      `Ollama: ${settings.ollamaMode}${settings.ollamaEnabled ? "" : " (vypnutá)"}`
    ].map(line => Object.assign(document.createElement("div"), { textContent: line })));
  } catch (e) { show($("supportStatus"), e.message, true); }
});

on("support", "submit", async event => {
  event.preventDefault();
  const form = event.target;
  show($("supportStatus"), "Odosielam…");
  try {
    await post("/api/support/feedback", { kind: form.kind.value, replyTo: form.replyTo.value, subject: form.subject.value,
      message: form.message.value, excerpt: form.excerpt.value, includeDiagnostics: form.includeDiagnostics.checked });
    form.reset();
    show($("supportStatus"), "Správa bola odoslaná podpore.");
  } catch (e) { show($("supportStatus"), e.message, true); }
});
