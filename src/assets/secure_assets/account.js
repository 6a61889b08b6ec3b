// Account page: the signed-in user and the password change, which the server checks.
(() => {
  const form = document.getElementById("passwordForm"), error = form.querySelector(".form-error");
  fetch("/api/me").then(r => r.json()).then(me => { document.getElementById("user").textContent = me.user || ""; });
  form.addEventListener("submit", async e => {
    e.preventDefault();
    const current = form.current.value, next = form.elements["new"].value;
    if (!current || !next) { error.textContent = "Введите текущий и новый пароль."; return; }
    error.textContent = "";
    try {
      const response = await fetch("/api/password", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({ current, new: next }) });
      const data = await response.json().catch(() => ({}));
      if (!response.ok) { error.textContent = data.error || "Не удалось сменить пароль."; return; }
      // The program ends the local session after a password change, so the user signs in anew.
      location.href = "/login";
    } catch (failure) { error.textContent = "Нет связи с программой. Повторите попытку."; }
  });
})();
