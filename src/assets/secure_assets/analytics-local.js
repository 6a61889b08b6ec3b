// Placeholder for the local analytics script that the server's UI package brings.
