// Placeholder for the client data schema script that the server's UI package brings.
