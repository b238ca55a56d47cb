SELECT nombre, puntos FROM clientes WHERE programa = 'Lannevo' AND tarjeta = %CODIGO%
