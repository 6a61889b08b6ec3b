// Placeholder for the people registry script that the server's UI package brings.
