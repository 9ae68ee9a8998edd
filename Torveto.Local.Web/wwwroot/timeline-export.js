/*
 * Exports the timeline as shown (after hiding and filtering) to a CSV file the user saves: date,
 * event, quote, document and line, separated by semicolons, UTF-8 with a byte order mark.
 */
"use strict";
const TimelineExport = {
  download(events, projectName) {
    if (!events.length) throw new Error("Časová os nemá zobrazené udalosti na export.");
    const cell = value => `"${String(value ?? "").replaceAll('"', '""')}"`;
    const rows = [["Dátum", "Udalosť", "Citácia", "Dokument", "Riadok", "Pôvod"],
      ...events.map(e => [e.date, e.finding, e.origin === "manual" ? "" : e.quote, e.relativePath, e.firstLine || "", e.edited ? "opravené" : Casework.word(e.origin)])];
    const blob = new Blob(["\ufeff" + rows.map(row => row.map(cell).join(";")).join("\r\n")], { type: "text/csv;charset=utf-8" });
    const link = Object.assign(document.createElement("a"), { href: URL.createObjectURL(blob),
      download: `casova-os-${projectName.replace(/[^\p{L}\p{N}]+/gu, "-")}.csv` });
    link.click();
    setTimeout(() => URL.revokeObjectURL(link.href), 1000);
  }
};
