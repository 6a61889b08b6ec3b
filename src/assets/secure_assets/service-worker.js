// Placeholder for the offline service worker that the server's UI package brings.
