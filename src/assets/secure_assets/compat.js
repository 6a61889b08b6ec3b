// Placeholder for the browser compatibility script that the server's UI package brings.
