/*
 * Named document selections of the open project: lists the saved ones, saves the documents chosen
 * for the next question under a name (replacing a selection of that name at the revision seen), uses
 * a saved one for the next question and removes one.
 */
"use strict";
let savedSelections = [];

async function loadSelections() {
  if (!$("selections")) return;
  savedSelections = await api(projectPath("/document-selections"));
  fillList("selections", savedSelections, selection => [`${selection.name} (dokumenty: ${selection.documents.length})`,
    actionButton("Použiť", async () => {
      setChosenDocuments(selection.documents);
      show($("selectionStatus"), `Pre ďalšiu otázku sa použije výber ${selection.name}.`);
    }, $("selectionStatus")),
    actionButton("Odstrániť", async () => {
      await post(projectPath("/document-selections/remove"), { name: selection.name, expectedRevision: selection.revision });
      await loadSelections();
      show($("selectionStatus"), `Výber ${selection.name} je odstránený.`);
    }, $("selectionStatus"))]);
}

on("saveSelection", "submit", async event => {
  event.preventDefault();
  const name = event.target.elements.name.value;
  try {
    await post(projectPath("/document-selections"), { name, documents: chosenDocuments ?? [],
      expectedRevision: savedSelections.find(selection => selection.name === name)?.revision ?? null });
    event.target.reset();
    await loadSelections();
    show($("selectionStatus"), `Výber ${name} je uložený.`);
  } catch (e) { show($("selectionStatus"), e.message, true); }
});

projectHooks.push(() => loadSelections().catch(e => show($("selectionStatus"), e.message, true)));
