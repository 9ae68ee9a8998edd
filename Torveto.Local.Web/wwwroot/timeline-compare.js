/*
 * Named timeline versions: lists them, opens one, and compares two by their event keys (added,
 * removed and changed events between the older and the newer one).
 */
"use strict";
const TimelineCompare = {
  versions: [],
  async list() {
    const { mk, base, when } = Casework;
    this.versions = (await api(base("/research/timeline/versions"))).versions;
    for (const id of ["tVersions", "tA", "tB"])
      $(id).replaceChildren(...this.versions.map(v => mk("option", `${v.name} (${when(v.exportedAt)}, ${v.eventCount} udalostí)`, { value: v.id })));
    if (this.versions.length > 1) $("tB").selectedIndex = 1;
  },
  get: id => api(Casework.base(`/research/timeline/versions/${id}`)),
  line: e => `${e.date}: ${e.finding} (${e.relativePath || "bez dokumentu"})`,
  async open() {
    const { mk } = Casework;
    const v = await this.get($("tVersions").value);
    $("tCompareOut").replaceChildren(mk("h3", `${v.name} — ${v.scopeLabel}${v.filterSummary.length ? `, ${v.filterSummary.join(", ")}` : ""}`),
      ...v.events.map(e => mk("div", this.line(e))));
  },
  async compare() {
    const { mk } = Casework;
    const [a, b] = (await Promise.all([this.get($("tA").value), this.get($("tB").value)])).sort((x, y) => x.exportedAt.localeCompare(y.exportedAt));
    const before = new Map(a.events.map(e => [e.key, e])), after = new Map(b.events.map(e => [e.key, e]));
    const added = b.events.filter(e => !before.has(e.key)), removed = a.events.filter(e => !after.has(e.key));
    const changed = b.events.filter(e => before.has(e.key) && this.line(before.get(e.key)) !== this.line(e));
    const box = $("tCompareOut");
    box.replaceChildren(mk("h3", `${a.name} → ${b.name}: pridané ${added.length}, odobraté ${removed.length}, zmenené ${changed.length}`));
    for (const e of added) box.append(mk("div", `+ ${this.line(e)}`, { className: "added" }));
    for (const e of removed) box.append(mk("div", `− ${this.line(e)}`, { className: "removed" }));
    for (const e of changed) box.append(mk("div", `~ ${this.line(before.get(e.key))} → ${this.line(e)}`));
  }
};
$("tOpen").onclick = () => TimelineCompare.open().catch(e => show($("tStatus"), e.message, true));
$("tCompare").onclick = () => TimelineCompare.compare().catch(e => show($("tStatus"), e.message, true));
