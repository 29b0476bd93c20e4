// makeSortable(tableId, defaultCol): clicar no cabeçalho ordena a tabela pela coluna.
// Usa data-sort da célula quando existe (números comparados como números); a coluna
// defaultCol começa ordenada em ordem decrescente.
function makeSortable(tableId, defaultCol) {
    var table = document.getElementById(tableId);
    if (!table || !table.tHead) return;
    var ths = table.tHead.rows[0].cells;
    var state = { col: -1, asc: true };

    function valor(tr, col) {
        var td = tr.cells[col];
        if (!td) return '';
        var v = td.hasAttribute('data-sort') ? td.getAttribute('data-sort') : td.textContent.trim();
        var n = parseFloat(v);
        return (v !== '' && !isNaN(n) && isFinite(v)) ? n : v.toLowerCase();
    }

    function ordenar(col, asc) {
        var tbody = table.tBodies[0];
        if (!tbody) return;
        var linhas = Array.prototype.slice.call(tbody.rows);
        linhas.sort(function (a, b) {
            var x = valor(a, col), y = valor(b, col);
            var r = (typeof x === 'number' && typeof y === 'number') ? x - y : String(x).localeCompare(String(y));
            return asc ? r : -r;
        });
        linhas.forEach(function (tr) { tbody.appendChild(tr); });
        state.col = col; state.asc = asc;
    }

    Array.prototype.forEach.call(ths, function (th, i) {
        th.style.cursor = 'pointer';
        th.addEventListener('click', function () {
            ordenar(i, state.col === i ? !state.asc : true);
        });
    });

    if (typeof defaultCol === 'number') ordenar(defaultCol, false);
}
