SELECT nombre, puntos FROM clientes WHERE programa = 'Avance' AND tarjeta = %CODIGO%
