/*
 * Saved knowledge filters: type, state, scope and text narrow the knowledge proposals and the user
 * facts shown; a filter is saved under a name, applied and removed (with its revision).
 */
"use strict";
const KnowledgeFilters = {
  saved: [],
  form: () => Object.fromEntries(new FormData($("kFilter"))),
  async load() {
    this.saved = await api(Casework.base("/knowledge/filters"));
    $("kSaved").replaceChildren(...this.saved.map(f => Casework.mk("option", f.name)));
  },
  // Scope "selection" keeps only what the knowledge review selection marks.
  keep(f, kind, text, state, id) {
    const q = (f.query || "").toLowerCase();
    return (f.type === "all" || f.type === kind) && (f.state === "all" || f.state === state)
      && (f.scope === "all" || KnowledgeReview.Selection.has(id)) && (!q || text.toLowerCase().includes(q));
  },
  apply(proposals) {
    const f = this.form();
    return proposals.filter(p => this.keep(f, "profiles", p.currentText,
      p.status === "proposed" || p.status === "dispute" ? "review" : "current", p.proposalId));
  },
  facts(facts) {
    const f = this.form();
    return facts.filter(x => this.keep(f, "facts", x.currentText, x.archived ? "incomplete" : x.sourceCurrent ? "current" : "stale", x.id));
  },
  redraw() {
    if (Casework.state.knowledge) Casework.drawProposals();
    if (Casework.state.facts) Casework.drawFacts();
  },
  async save() {
    const f = this.form(), name = $("kName").value.trim();
    const old = this.saved.find(s => s.name.toLowerCase() === name.toLowerCase());
    await post(Casework.base("/knowledge/filters"), { ...f, name, expectedRevision: old?.revision });
    await this.load();
    show($("kStatus"), "Filter poznatkov je uložený.");
  },
  use() {
    const f = this.saved[$("kSaved").selectedIndex], form = $("kFilter");
    if (!f) return;
    for (const key of ["type", "state", "scope", "query"]) form[key].value = f[key];
    this.redraw();
  },
  async remove() {
    const f = this.saved[$("kSaved").selectedIndex];
    if (f) await post(Casework.base("/knowledge/filters/remove"), { name: f.name, expectedRevision: f.revision });
    await this.load();
  }
};
$("kFilter").oninput = () => KnowledgeFilters.redraw();
for (const [id, action] of [["kSave", "save"], ["kUse", "use"], ["kRemove", "remove"]])
  $(id).onclick = () => Promise.resolve().then(() => KnowledgeFilters[action]()).catch(e => show($("kStatus"), e.message, true));
