// Signed-in pages: same-origin POSTs carry the page's CSRF token, and a lost session goes back to sign-in.
(() => {
  const token = (document.querySelector('meta[name="csrf-token"]') || {}).content || "";
  const original = window.fetch.bind(window);
  window.fetch = async (input, init = {}) => {
    const url = new URL(typeof input === "string" ? input : input.url, location.href);
    if (url.origin === location.origin && (init.method || "GET").toUpperCase() === "POST") {
      const headers = new Headers(init.headers); headers.set("X-CSRF-Token", token); init = { ...init, headers };
    }
    const response = await original(input, init);
    if (response.status === 401 && url.origin === location.origin) location.href = "/login?next=" + encodeURIComponent(location.pathname + location.search);
    return response;
  };
})();
