var notes = document.getElementById('notes');
notes.value = localStorage.getItem('notes') || '';
notes.addEventListener('input', function () { localStorage.setItem('notes', notes.value); });
