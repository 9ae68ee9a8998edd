/*
 * The knowledge review selection: user facts marked with their revision (what the "selection"
 * scope of knowledge filters shows, what group changes apply to), and a question about 2 to 8 of
 * them asked as the first message of a new local chat.
 */
"use strict";
const KnowledgeReview = { Selection: {
  marked: new Map(),
  box(fact) {
    return Object.assign(document.createElement("input"), { type: "checkbox", checked: this.marked.has(fact.id),
      onchange: event => event.target.checked ? this.marked.set(fact.id, fact.revision) : this.marked.delete(fact.id) });
  },
  has(id) { return this.marked.has(id); },
  ids() { return [...this.marked.keys()]; },
  async ask(question) {
    const chatId = crypto.randomUUID().replaceAll("-", "");
    const facts = [...this.marked].map(([id, revision]) => ({ id, revision }));
    const job = await Casework.track(await post(Casework.base("/chats/first-question"),
      { question, model: Casework.model(), chatId, knowledge: { facts } }), $("uStatus"));
    if (job?.result) { render(job.result.answer); $("answer").scrollIntoView(); }
    await loadChats();
  }
} };
$("uAsk").onclick = () => KnowledgeReview.Selection.ask($("uQuestion").value).catch(e => show($("uStatus"), e.message, true));
