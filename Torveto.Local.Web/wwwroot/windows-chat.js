/*
 * The ESS chat of the Windows page: a workspace project linked to a court case has private chats
 * answered by the local model (/api/windows/projects/{projectId}/ess/chats). Each turn shows the
 * facts of the transcript (model, time, status, counts), its statements and, under each, the
 * verbatim quotes with their source (file, lines, warning). Statements can be selected for review;
 * what is removed from that selection stays listed as a trace. Loaded after windows.js, whose
 * "Chat" button of a project calls openChats.
 */
"use strict";
const chat = { project: null, id: null, before: null, review: new Map() };
const chatPath = () => `/api/windows/projects/${chat.project.id}/ess/chats`;
const answerStates = { answered: "zodpovedané", needs_review: "treba skontrolovať",
  no_supported_answer: "bez podloženej odpovede" };
const element = (tag, text, className) => Object.assign(document.createElement(tag), { textContent: text ?? "", className: className ?? "" });

async function openChats(project) {
  Object.assign(chat, { project, id: null, before: null });
  $("chatTools").hidden = false;
  $("chatTurns").replaceChildren();
  $("chatOlder").hidden = true;
  show($("chatInfo"), `Spis ${project.essLabel}`);
  $("essChat").scrollIntoView();
  try {
    const [list, models] = await Promise.all([api(chatPath()), api(`${chatPath()}/models`)]);
    $("chatModels").replaceChildren(...models.map(name => new Option(name, name)));
    $("chatList").replaceChildren(new Option("— vyberte chat —", ""),
      ...list.map(item => new Option(item.firstQuestion || "(chat bez otázky)", item.id)));
  } catch (e) { show($("chatInfo"), e.message, true); }
}

/** Reads one page of the chat's turns; older pages go above the ones shown. */
async function readTurns(older) {
  const page = await api(`${chatPath()}/${chat.id}` + (older ? `?before=${chat.before}` : ""));
  chat.before = page.before;
  $("chatOlder").hidden = page.before == null;
  const turns = page.turns.map(renderTurn);
  if (older) $("chatTurns").prepend(...turns); else $("chatTurns").replaceChildren(...turns);
}

/** One turn: question, transcript facts, statements with their quotes and sources. */
function renderTurn(turn) {
  const answer = turn.answer;
  const box = element("div", "", "turn");
  const quotes = answer.statements.reduce((count, statement) => count + statement.quotes.length, 0);
  box.append(element("p", `Otázka: ${turn.question}`, "question"), element("p", [answer.model,
    new Date(answer.createdUtc).toLocaleString("sk-SK"), answerStates[answer.status] ?? answer.status,
    `tvrdenia: ${answer.statements.length}`, `citáty: ${quotes}`].join(" · "), "source"));
  if (!answer.statements.length) box.append(element("p", "Odpoveď nemá tvrdenie podložené citátom z dokumentov."));
  answer.statements.forEach((statement, index) => {
    const key = `${turn.id}:${index}`;
    const part = element("div", "", "statement");
    const pick = Object.assign(document.createElement("input"), { type: "checkbox", checked: chat.review.has(key) });
    pick.onchange = () => pick.checked ? select(key, statement, pick) : unselect(key);
    if (chat.review.has(key)) chat.review.get(key).pick = pick;
    const label = element("label");
    label.append(pick, ` ${statement.text}`);
    part.append(label);
    for (const quote of statement.quotes) {
      const block = element("blockquote", quote.text);
      block.append(element("div", `${quote.path}, riadky ${quote.startLine}–${quote.endLine}` +
        (quote.warning ? ` — ${quote.warning}` : ""), "source"));
      part.append(block);
    }
    box.append(part);
  });
  return box;
}

// The review selection and the trace of what was removed from it.
function select(key, statement, pick) {
  chat.review.set(key, { statement, pick });
  showReview();
}
function unselect(key) {
  const entry = chat.review.get(key);
  if (!entry) return;
  chat.review.delete(key);
  entry.pick.checked = false;
  $("removals").prepend(element("li", `Odstránené z výberu (${new Date().toLocaleTimeString("sk-SK")}): ${entry.statement.text}`));
  showReview();
}
function showReview() {
  $("review").replaceChildren(...[...chat.review].map(([key, entry]) => {
    const item = element("li", entry.statement.text + " ");
    item.append(button("Odstrániť", () => unselect(key)));
    return item;
  }));
}
$("reviewCopy").onclick = async () => {
  const lines = [...chat.review.values()].map(({ statement }) => [statement.text,
    ...statement.quotes.map(quote => `  „${quote.text}“ (${quote.path}, riadky ${quote.startLine}–${quote.endLine})`)].join("\n"));
  try {
    await navigator.clipboard.writeText(lines.join("\n\n"));
    show($("chatInfo"), `Skopírované tvrdenia: ${lines.length}`);
  } catch (e) { show($("chatInfo"), e.message, true); }
};

$("chatList").onchange = async () => {
  chat.id = $("chatList").value || null;
  $("chatTurns").replaceChildren();
  if (chat.id) await readTurns(false).catch(e => show($("chatInfo"), e.message, true));
};
$("chatOlder").onclick = () => readTurns(true).catch(e => show($("chatInfo"), e.message, true));
$("chatNew").onclick = async () => {
  try {
    chat.id = (await post(chatPath())).id;
    $("chatList").append(new Option("(nový chat)", chat.id));
    $("chatList").value = chat.id;
    $("chatTurns").replaceChildren();
    $("chatOlder").hidden = true;
  } catch (e) { show($("chatInfo"), e.message, true); }
};
$("chatAsk").onsubmit = async event => {
  event.preventDefault();
  const form = event.target;
  try {
    if (!chat.id) await $("chatNew").onclick();
    if (!chat.id) return;
    show($("chatInfo"), "Model odpovedá…");
    const turn = await post(`${chatPath()}/${chat.id}/turns`,
      { turnId: crypto.randomUUID(), question: form.question.value, model: form.model.value }, askHeaders());
    $("chatTurns").append(renderTurn(turn));
    form.question.value = "";
    show($("chatInfo"), `Spis ${chat.project.essLabel}`);
  } catch (e) { show($("chatInfo"), e.message, true); }
};
