// Main page: the signed-in user, the program's version state and, in the desktop window, its commands.
(() => {
  const $ = id => document.getElementById(id);
  let revision = -1;
  // States can arrive out of order, from the page's request and from the program, so an older revision is ignored.
  const showState = s => { if (s.revision < revision) return; revision = s.revision; $("version").textContent = "программа " + s.app + ", формы " + s.ui + (s.phase ? " · " + s.phase + (s.target ? " " + s.target : "") : ""); };
  fetch("/api/me").then(r => r.json()).then(me => { $("user").textContent = me.user || ""; });
  fetch("/api/desktop/version").then(r => r.json()).then(showState);
  $("logout").addEventListener("click", async () => {
    await fetch("/api/logout", { method: "POST", headers: { "Content-Type": "application/json" }, body: "{}" });
    location.href = "/login";
  });
  const view = window.chrome && window.chrome.webview;
  if (!view) return;
  document.querySelector(".desktop-only").hidden = false;
  const post = message => view.postMessage(message);
  document.querySelectorAll("[data-action]").forEach(b => b.addEventListener("click", () => post({ kind: "zentanex-window", action: b.dataset.action })));
  document.querySelector(".unified-header").addEventListener("mousedown", e => { if (!e.target.closest("button")) post({ kind: "zentanex-window", action: "drag" }); });
  $("checkUpdate").addEventListener("click", () => post({ kind: "zentanex-check-update" }));
  let nonce = "";
  $("support").addEventListener("click", () => { nonce = crypto.randomUUID(); post({ kind: "zentanex-support-capture", nonce }); });
  view.addEventListener("message", e => {
    const m = e.data || {};
    if (m.kind === "zentanex-update-state") showState(m);
    if (m.kind === "zentanex-window-state") document.body.classList.toggle("maximized", !!m.maximized);
    if (m.kind === "zentanex-support-frame" && m.nonce === nonce) { $("supportImage").src = "data:image/png;base64," + m.image; $("supportImage").hidden = false; }
  });
  post({ kind: "zentanex-window", action: "state" });
})();
