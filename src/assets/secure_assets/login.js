// Sign-in form: posts the credentials to the local server, which checks the server and forwards them.
(() => {
  const form = document.getElementById("loginForm"), error = form.querySelector(".form-error");
  const view = window.chrome && window.chrome.webview;
  if (view) {
    // In the desktop window the page has no frame, so it asks the program to close, minimize and drag.
    const post = action => view.postMessage({ kind: "zentanex-login-window", action });
    document.querySelector(".window-buttons").hidden = false;
    document.querySelectorAll(".window-buttons button").forEach(b => b.addEventListener("click", () => post(b.dataset.action)));
    document.querySelector(".card-header").addEventListener("mousedown", e => { if (!e.target.closest("button")) post("drag"); });
  }
  form.addEventListener("submit", async e => {
    e.preventDefault();
    const login = form.login.value.trim(), password = form.password.value;
    if (!login || !password) { error.textContent = "Введите логин и пароль."; return; }
    error.textContent = "";
    try {
      const response = await fetch("/api/login", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({ login, password }) });
      const data = await response.json().catch(() => ({}));
      if (!response.ok) { error.textContent = data.error || "Не удалось войти."; return; }
      // /api/me gives the local server the CSRF token it puts into the next page.
      await fetch("/api/me");
      const next = new URLSearchParams(location.search).get("next") || "";
      location.href = next.startsWith("/") && !next.startsWith("//") ? next : "/app";
    } catch (failure) { error.textContent = "Нет связи с программой. Повторите попытку."; }
  });
})();
