// Placeholder for the camp management script that the server's UI package brings.
