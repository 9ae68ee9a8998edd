/*
 * The Torveto account of the pilot page: its state and details, sign-in (the server opens a pairing
 * and answers its sign-in link; the state is polled while it is pending) and sign-out. Without a
 * licence key the server refuses sign-in with its own message.
 */
"use strict";
async function loadAccountDetails() {
  if (!$("accountState")) return;
  const account = await api("/api/account");
  show($("accountState"), [account.message, account.displayName, account.email, account.plan && `plán ${account.plan}`,
    account.validUntilUtc && `platný do ${formatDate(account.validUntilUtc)}`].filter(Boolean).join(" · "), account.state === "error");
  $("accountLogin").hidden = account.state === "signed_in";
  $("accountLogout").hidden = account.state === "signed_out";
  if (account.state !== "pending") $("accountLink").hidden = true;
  else setTimeout(() => loadAccountDetails().catch(e => show($("accountState"), e.message, true)), 2500);
}

on("accountLogin", "click", async () => {
  try {
    const started = await post("/api/account/login");
    Object.assign($("accountLink"), { href: started.loginUrl, textContent: "Dokončiť prihlásenie v prehliadači", hidden: false });
    await loadAccountDetails();
  } catch (e) { show($("accountState"), e.message, true); }
});

on("accountLogout", "click", async () => {
  try {
    await post("/api/account/logout");
    await loadAccountDetails();
  } catch (e) { show($("accountState"), e.message, true); }
});

ready.then(() => loadAccountDetails().catch(e => show($("accountState"), e.message, true)));
