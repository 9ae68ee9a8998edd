/*
 * The document choice of a chat or a question: a dialog that lists the open project's prepared
 * documents with a box each. chooseDocuments resolves with the chosen documents (id and hash as
 * SelectedDocument), null for the whole project, or undefined when the dialog is closed unchanged.
 */
"use strict";
async function chooseDocuments(chosen) {
  const data = await post(`/api/projects/${current.id}/documents/filter`, {});
  const prepared = data.files.filter(file => data.readiness.fileStates[file.id] === "Ready");
  const picked = new Set((chosen ?? []).map(document => document.id));
  const dialog = document.createElement("dialog");
  dialog.className = "documents";
  const form = document.createElement("form");
  form.method = "dialog";
  form.append(Object.assign(document.createElement("h3"), { textContent: "Vyber dokumenty" }));
  if (prepared.length === 0) form.append("Projekt nemá pripravené dokumenty.");
  for (const file of prepared) {
    const label = document.createElement("label");
    const box = Object.assign(document.createElement("input"), { type: "checkbox", value: file.id, checked: picked.has(file.id) });
    label.append(box, ` ${file.relativePath}`);
    form.append(label);
  }
  const buttons = document.createElement("p");
  for (const [value, text] of [["chosen", "Použiť vybrané"], ["all", "Všetky dokumenty"], ["", "Zrušiť"]])
    buttons.append(Object.assign(document.createElement("button"), { value, textContent: text }));
  form.append(buttons);
  dialog.append(form);
  document.body.append(dialog);
  dialog.showModal();
  return new Promise(resolve => dialog.onclose = () => {
    dialog.remove();
    if (dialog.returnValue === "all") return resolve(null);
    if (dialog.returnValue !== "chosen") return resolve(undefined);
    const ids = new Set([...form.querySelectorAll("input:checked")].map(box => box.value));
    resolve(prepared.filter(file => ids.has(file.id)).map(file => ({ id: file.id, sha256: file.sha256 })));
  });
}
